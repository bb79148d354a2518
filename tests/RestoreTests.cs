/*
 * Tests full restores of a backup of the Sample's Top part into other databases below Dest. The
 * plan, measurements and raw data arrive, measurements get new UUIDs but keep their times,
 * catalogue values follow the entry names, and existing parts keep their UUIDs. A second restore
 * of the same file adds only measurements and raw data, and a list of paths to restore limits
 * which measurements are written. The provider's Statistics are checked after each run.
 */
using Zenlelio.WELVIREL.PiWeb.Api.Common.Data;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Api.RawDataService.Rest;
using Xunit;
using static Zenlelio.WELVIREL.PiWeb.QdbImage.Tests.TestDatabase;

namespace Zenlelio.WELVIREL.PiWeb.QdbImage.Tests
{
   public class RestoreTests
   {
      private readonly Sample _Sample = new();

      [Fact]
      public void RestoreBringsPlanMeasurementsAndRawDataBelowTheDestination()
      {
         var file = _Sample.Db.Backup( [_Sample.Top.Path] );
         // The target catalogue lacks Anna, so Ben moves from key 2 to key 1.
         var target = new TestDatabase( "unknown", "Ben" );
         var provider = target.Provider();

         provider.Restore( target.Model(), file, Path( "Dest" ) );

         var plan = target.Plan.ToDictionary( p => p.Path.ToString() );
         // Dest is created as well, to hold the archived parts.
         Assert.Equal( ["/", "/Dest/", "/Dest/Top/", "/Dest/Top/C1/", "/Dest/Top/Sub/", "/Dest/Top/Sub/C2/"], plan.Keys.Order() );
         Assert.Equal( "7", plan["/Dest/Top/"].Attributes.Single().Value );
         var measurements = target.Measurements;
         var m1 = measurements.Single( m => m.PartUuid == plan["/Dest/Top/"].Uuid );
         // The measurement gets a new UUID but keeps the source time.
         Assert.NotEqual( _Sample.M1.Uuid, m1.Uuid );
         Assert.Equal( _Sample.M1.Time, m1.Time );
         Assert.Equal( plan["/Dest/Top/C1/"].Uuid, m1.Characteristics.Single().Uuid );
         Assert.Equal( "1.5", m1.Characteristics.Single().Value!.Attributes.Single().Value );
         // Ben is entry 2 of the source's catalogue and entry 1 of the target's.
         Assert.Equal( "1", m1.GetAttributeValue( Operator ) );
         Assert.Single( measurements, m => m.PartUuid == plan["/Dest/Top/Sub/"].Uuid );
         Assert.Equal( ["part.txt"], target.Files( RawDataEntity.Part, plan["/Dest/Top/"].Uuid ) );
         Assert.Equal( ["measurement.txt"], target.Files( RawDataEntity.Measurement, m1.Uuid ) );
         // The value raw data is found under the UUID built from the new measurement UUID and the
         // new characteristic UUID, so it follows both remappings.
         Assert.Equal( ["value.txt"], target.Files( RawDataEntity.MeasurementValue, RawDataHelper.CreateRawDataEntityValueUuid( m1.Uuid, plan["/Dest/Top/C1/"].Uuid ) ) );
         var s = provider.Statistics;
         // Three parts (Dest, Top and Sub) and two characteristics are added, and none is updated
         // because the target started empty.
         Assert.Equal( (3, 2, 3, 2, 0, 2, 2), (s.TotalPartCount, s.TotalCharacteristicCount, s.AddedPartCount, s.AddedCharacteristicCount, s.UpdatedPartCount, s.AddedMeasurementCount, s.AddedValueCount) );
      }

      [Fact]
      public void ExistingPartsKeepTheirUuidsAndASecondRestoreAddsOnlyMeasurements()
      {
         var file = _Sample.Db.Backup( [_Sample.Top.Path] );
         var target = new TestDatabase( "unknown", "Anna", "Ben" );
         target.Add( Path( "Dest" ) );
         // Dest/Top already exists with its own UUID and attribute value "6".
         var top = target.Add( Path( "Dest/Top" ), new Api.DataService.Rest.Attribute( Number, "6" ) );

         var first = target.Provider();
         first.Restore( target.Model(), file, Path( "Dest" ) );
         var second = target.Provider();
         second.Restore( target.Model(), file, Path( "Dest" ) );

         var restoredTop = target.Plan.Single( p => p.Path.Equals( top.Path ) );
         // Top keeps its UUID but takes the archived value "7".
         Assert.Equal( (top.Uuid, "7"), (restoredTop.Uuid, restoredTop.Attributes.Single().Value) );
         // The first run updates Top and adds only Sub, since Dest and Top already existed.
         Assert.Equal( (1, 1), (first.Statistics.UpdatedPartCount, first.Statistics.AddedPartCount) );
         Assert.Equal( (0, 0, 0), (second.Statistics.AddedPartCount, second.Statistics.AddedCharacteristicCount, second.Statistics.UpdatedPartCount) );
         // Six plan entries: the root, Dest, Top, C1, Sub and C2, so nothing is duplicated.
         Assert.Equal( 6, target.Plan.Length );
         // Each run adds the two archived measurements, giving four, and part.txt is attached once
         // per run.
         Assert.Equal( 4, target.Measurements.Length );
         Assert.Equal( ["part.txt", "part.txt"], target.Files( RawDataEntity.Part, top.Uuid ) );
      }

      [Fact]
      public void PathsToRestoreLimitWhatIsWritten()
      {
         var file = _Sample.Db.Backup( [_Sample.Top.Path] );
         var target = new TestDatabase( "unknown", "Anna", "Ben" );
         target.Add( Path( "Dest" ) );
         target.Add( Path( "Dest/Top" ) );
         target.Add( Path( "Dest/Top", "C1" ) );

         // Only Dest/Top/Sub is to be restored, while Top and C1 already exist.
         target.Provider().Restore( target.Model(), file, Path( "Dest" ), [Path( "Dest/Top/Sub" )] );

         // Sub and C2 are still created below the existing Top.
         Assert.Equal( ["/", "/Dest/", "/Dest/Top/", "/Dest/Top/C1/", "/Dest/Top/Sub/", "/Dest/Top/Sub/C2/"], target.Plan.Select( p => p.Path.ToString() ).Order() );
         var sub = target.Plan.Single( p => p.Path.Equals( Path( "Dest/Top/Sub" ) ) );
         // Sub's measurement is the only one written, and Top's M1 is left out.
         Assert.Equal( sub.Uuid, target.Measurements.Single().PartUuid );
      }
   }
}
