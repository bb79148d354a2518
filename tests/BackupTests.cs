/*
 * Checks the zip archive that TestDatabase.Backup writes: which entries it holds, which plan paths
 * and measurements each entry carries, and how backup options, measurement UUIDs, cancellation and
 * odd part names change that. Each test uses its own database or the Sample, calls Backup, and
 * then reads the file back through Entries, ArchivedMeasurements or the local PlanEntry helper.
 * The last test restores the same file into a second database, so an escaped entry name must lead
 * back to the original part name.
 */
using System.IO.Compression;
using System.Xml;
using DataService.Converters;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Data;
using Zenlelio.WELVIREL.PiWeb.Serialization.Xml;
using Xunit;
using static Zenlelio.WELVIREL.PiWeb.QdbImage.Tests.TestDatabase;

namespace Zenlelio.WELVIREL.PiWeb.QdbImage.Tests
{
   public class BackupTests
   {
      /// <summary>
      /// xUnit builds a new instance for each test, so every test gets its own Sample. The extra
      /// measurement added in GivenMeasurementUuidsSelectTheMeasurements therefore reaches no other
      /// test.
      /// </summary>
      private readonly Sample _Sample = new();

      [Fact]
      public void BackupWritesEachPartOnceWithItsOwnCharacteristicsMeasurementsAndRawData()
      {
         // Top is selected twice and Top/Sub comes before its parent. The expected list has one
         // plan file and one measurement file per part, so duplicate and nested selections must
         // collapse.
         var file = _Sample.Db.Backup( [Path( "Top/Sub" ), Path( "Top" ), Path( "Top" )] );

         var valueFolder = $"Qdb/MeasurementValueRawData/{_Sample.M1.Uuid}_{_Sample.C1.Uuid}/";
         // The meta entries mix '/' and '\\' separators. The comparison is exact string equality,
         // so the separators in the written names are part of what is checked.
         string[] expected =
         [
            "Qdb/Meta/MetaData.xml", "Qdb/Meta\\Configuration.xml", "Qdb/Meta\\Catalogues.xml", "Qdb/Meta\\ServiceInformation.xml",
            "Qdb/InspectionPlans/Top.xml", "Qdb/Measurements/Top.000000", "Qdb/InspectionPlans/Top.Sub.xml", "Qdb/Measurements/Top.Sub.000000",
            "Qdb/InspectionPlanRawData/Top/part.txt", "Qdb/InspectionPlanRawData/Top/part.txt.meta",
            $"Qdb/MeasurementRawData/{_Sample.M1.Uuid}/measurement.txt", $"Qdb/MeasurementRawData/{_Sample.M1.Uuid}/measurement.txt.meta",
            valueFolder + "value.txt", valueFolder + "value.txt.meta"
         ];
         // Both sides are sorted, so the sets are compared regardless of the order in which the
         // zip entries were written.
         Assert.Equal( expected.Order(), Entries( file ).Order() );
         // Each plan file holds its part and only that part's own characteristics, so Top.xml
         // repeats neither Top/Sub nor C2.
         Assert.Equal( ["/Top/", "/Top/C1/"], PlanEntry( file, "Top" ) );
         Assert.Equal( ["/Top/Sub/", "/Top/Sub/C2/"], PlanEntry( file, "Top.Sub" ) );
         // Top's measurement file holds M1 alone, because Top/Sub's measurements have their own
         // Top.Sub.000000 entry.
         Assert.Equal( [_Sample.M1.Uuid], ArchivedMeasurements( file )["Qdb/Measurements/Top.000000"].Select( m => m.Uuid ) );
      }

      /// <summary>
      /// With ExportRelativePaths, the selected Area/Top is stored as /Top/, without its parent
      /// Area, and its entry becomes Top.000000 instead of Area.Top.000000.
      /// </summary>
      [Theory]
      [InlineData( false, "/Area/Top/", "Qdb/Measurements/Area.Top.000000" )]
      [InlineData( true, "/Top/", "Qdb/Measurements/Top.000000" )]
      public void RelativePathsStartAtTheParentOfTheSelectedPath( bool relative, string partPath, string measurementEntry )
      {
         var db = new TestDatabase();
         var part = db.Add( Path( "Area/Top" ) );
         db.Measure( part, Sample.Day, [], db.Add( Path( "Area/Top", "C" ) ) );

         var file = db.Backup( [part.Path], new BackupOptions { ExportRelativePaths = relative } );

         Assert.Equal( [partPath, partPath + "C/"], QdbArchive.LoadInspectionPlans( file, null, null )!.Paths.Select( p => p.ToString() ).Order() );
         // The characteristic path inside the archived measurement follows the same rule as the
         // plan paths.
         Assert.Equal( partPath + "C/", ArchivedMeasurements( file )[measurementEntry].Single().ToRest().Characteristics.Single().Path.ToString() );
      }

      /// <summary>
      /// The four measurements are numbered 1 to 4: days 1, 31 and 61, and then one without a time.
      /// Days 10–40 select 31, giving "2,4". Only a start at day 10 gives "2,3,4", and only an end
      /// at day 40 gives "1,2,4". Number 4 is in every case.
      /// </summary>
      [Theory]
      [InlineData( 10, 40, "2,4" )]
      [InlineData( 10, null, "2,3,4" )]
      [InlineData( null, 40, "1,2,4" )]
      public void TheTimeRangeSelectsMeasurementsAndThoseWithoutTimeAlwaysGoAlong( int? startDay, int? endDay, string expected )
      {
         var db = new TestDatabase();
         var part = db.Add( Path( "P" ) );
         var measurements = new[] { 1, 31, 61 }.Select( d => db.Measure( part, Sample.Day.AddDays( d ), [] ) ).Append( db.Measure( part, null, [] ) ).ToList();

         var file = db.Backup( [part.Path], new BackupOptions
         {
            MeasurementStartTime = startDay is null ? null : Sample.Day.AddDays( startDay.Value ),
            MeasurementEndTime = endDay is null ? null : Sample.Day.AddDays( endDay.Value )
         } );

         // Maps each archived UUID to its 1-based position in measurements. An unknown UUID would
         // make FindIndex return -1 and so show up as 0.
         var archived = ArchivedMeasurements( file ).Values.SelectMany( l => l ).Select( m => measurements.FindIndex( x => x.Uuid == m.Uuid ) + 1 );
         Assert.Equal( expected, string.Join( ",", archived.Order() ) );
      }

      /// <summary>
      /// All 501 measurements share Sample.Day. An xUnit Timeout only takes effect on an async
      /// test, so the synchronous Backup runs inside Task.Run.
      /// </summary>
      [Fact( Timeout = 60000 )]
      public async Task MoreMeasurementsOfOneTimeThanAPageHoldsAreAllWritten()
      {
         var db = new TestDatabase();
         var part = db.Add( Path( "P" ) );
         for (var i = 0; i < 501; i++)
            db.Measure( part, Sample.Day, [] );

         var file = await Task.Run( () => db.Backup( [part.Path] ) );

         // The counts of all measurement entries are summed, so the test passes however the 501
         // are split across files.
         Assert.Equal( 501, ArchivedMeasurements( file ).Values.Sum( l => l.Count() ) );
      }

      [Fact]
      public void GivenMeasurementUuidsSelectTheMeasurements()
      {
         // This measurement has no time. It stays out, so a UUID list is followed strictly and
         // does not carry timeless measurements along.
         _Sample.Db.Measure( _Sample.Top, null, [] );

         var file = _Sample.Db.Backup( [_Sample.Top.Path], measurements: [_Sample.M1.Uuid] );

         Assert.Equal( [_Sample.M1.Uuid], ArchivedMeasurements( file ).Values.SelectMany( l => l ).Select( m => m.Uuid ) );
      }

      /// <summary>
      /// Each case turns off one flag and expects exactly the entries under its prefix to vanish.
      /// "Qdb/Measurement" is also a prefix of MeasurementRawData and MeasurementValueRawData, so
      /// turning off measurements must drop their raw data too.
      /// </summary>
      [Theory]
      [InlineData( nameof( BackupOptions.IncludeMeasurements ), "Qdb/Measurement" )]
      [InlineData( nameof( BackupOptions.IncludeInspectionPlanRawData ), "Qdb/InspectionPlanRawData" )]
      [InlineData( nameof( BackupOptions.IncludeMeasurementRawData ), "Qdb/MeasurementRawData" )]
      [InlineData( nameof( BackupOptions.IncludeMeasurementValueRawData ), "Qdb/MeasurementValueRawData" )]
      public void EachIncludeFlagLeavesOutItsEntries( string flag, string leftOut )
      {
         var all = Entries( _Sample.Db.Backup( [_Sample.Top.Path] ) );
         var options = new BackupOptions();
         // Reflection sets the named bool property to false on otherwise default options. The
         // names come from nameof, so a renamed property breaks the build instead of leaving
         // GetProperty null.
         typeof( BackupOptions ).GetProperty( flag )!.SetValue( options, false );

         var entries = Entries( _Sample.Db.Backup( [_Sample.Top.Path], options ) );

         Assert.Equal( all.Where( e => !e.StartsWith( leftOut ) ).Order(), entries.Order() );
      }

      [Fact]
      public void ACancelledBackupWritesNoPart()
      {
         // Some meta entries may still be present, but a cancelled run may write no inspection
         // plan entry.
         Assert.DoesNotContain( Entries( _Sample.Db.Backup( [_Sample.Top.Path], cancel: true ) ), e => e.StartsWith( "Qdb/InspectionPlans" ) );
      }

      [Fact]
      public void NamesThatFileNamesCannotHoldSurviveTheArchive()
      {
         var db = new TestDatabase();
         // The part name starts with a space and holds '/', '#', a tab and a control character.
         var part = db.Add( Path( "A" ) + new Api.DataService.Rest.PathInformation( [new( InspectionPlanEntity.Part, " B/C#1\t\u0001" )] ) );
         db.AddFile( RawDataEntity.Part, part.Uuid, "part.txt" );
         var file = db.Backup( [part.Path] );
         // In the folder name, '/' becomes #2F# and '#' becomes #23#, while the space, the tab and
         // the control character stay as they are.
         Assert.Contains( "Qdb/InspectionPlanRawData/A/ B#2F#C#23#1\t\u0001/part.txt", Entries( file ) );

         var target = new TestDatabase();
         // The restore must turn the escaped folder back into the real name, or part.txt would not
         // attach to the restored part.
         target.Provider().Restore( target.Model(), file, Path( "Dest" ) );

         var restored = target.Plan.Single( p => p.Path.Equals( Path( "Dest" ) + part.Path ) );
         Assert.Equal( ["part.txt"], target.Files( RawDataEntity.Part, restored.Uuid ) );
      }

      /// <summary>
      /// Reads one plan entry as a SOAP InspectionPlanCollection and returns the REST path strings
      /// of its items in stored order. A missing entry makes GetEntry return null, and the Open
      /// call then throws.
      /// </summary>
      private static string[] PlanEntry( string file, string name )
      {
         using var archive = ZipFile.OpenRead( file );
         using var reader = XmlReader.Create( archive.GetEntry( "Qdb/InspectionPlans/" + name + ".xml" )!.Open() );
         return SerializationHelper.GetObject<DataService.Soap.InspectionPlanCollection>( reader, null ).Items.Select( i => i.ToRest().Path.ToString() ).ToArray();
      }
   }
}
