/*
 * Tests merging archived or in-memory measurements into an existing database. Measurements whose
 * key attribute, here Batch, matches are extended and the others inserted. Attributes merge by the
 * overwrite mode or by concatenation, and times without a zone are read as local. Further tests
 * cover the error handler's retry, skip and cancel when the server refuses a write, an archive
 * without metadata, and catalogue updates. The constructor gives each test part P with
 * characteristics C and D and two measurements sharing batch B1. Import feeds measurements
 * directly and returns the provider for its statistics.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Xml;
using DataService.Converters;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;
using Zenlelio.WELVIREL.PiWeb.Serialization.Xml;
using Xunit;
using static Zenlelio.WELVIREL.PiWeb.QdbImage.Tests.TestDatabase;
using Attribute = Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest.Attribute;

namespace Zenlelio.WELVIREL.PiWeb.QdbImage.Tests
{
   public class RestoreMeasurementsTests
   {
      /// <summary>
      /// Catalogue keys follow the entry positions from 0, as RestoreTests shows for Ben, so the
      /// seed Operator value "0" is the unknown entry.
      /// </summary>
      private readonly TestDatabase _Db = new( "unknown", "Anna", "Ben" );
      private readonly InspectionPlanBase _Part;
      private readonly InspectionPlanBase _Characteristic;
      private readonly InspectionPlanBase _Other;

      public RestoreMeasurementsTests()
      {
         _Part = _Db.Add( Path( "P" ) );
         _Characteristic = _Db.Add( Path( "P", "C" ) );
         _Other = _Db.Add( Path( "P", "D" ) );
         // Two measurements share the key value B1; both are extended by an import with that key.
         for (var i = 0; i < 2; i++)
            _Db.Measure( _Part, Sample.Day, [new Attribute( Batch, "B1" ), new Attribute( Comment, "old" ), new Attribute( Operator, "0" )], _Characteristic );
      }

      [Fact]
      public void AnArchiveExtendsTheMeasurementsWithTheSameKeyAttributes()
      {
         var source = new TestDatabase( "unknown", "Anna", "Ben" );
         var part = source.Add( Path( "P" ) );
         source.Measure( part, Sample.Day.AddDays( 1 ), [new Attribute( Batch, "B1" ), new Attribute( Comment, "new" )], source.Add( Path( "P", "C" ) ) );
         var file = source.Backup( [part.Path] );

         var provider = _Db.Provider();
         // Batch is the only key attribute. Both target measurements carry B1, so the single
         // archived measurement updates both instead of being inserted.
         provider.RestoreMeasurements( _Db.Model(), file, null, PathInformation.Root, new HashSet<ushort> { Batch }, OverwriteExistingValues.Override, null, null, null, [], [] );

         Assert.All( _Db.Measurements, m => Assert.Equal( "new", m.GetAttributeValue( Comment ) ) );
         // Still two measurements, and none counted as added.
         Assert.Equal( (2, 0), (_Db.Measurements.Length, provider.Statistics.AddedMeasurementCount) );
      }

      /// <summary>
      /// The seed measurements are at Sample.Day with comment "old" and value 1.5; the import is
      /// one day later (+1) or earlier (-1). KeepExisting keeps "old" and 1.5, and Override always
      /// takes "new" and 2.5. OverrideWithRecentValue takes the import only at +1 and keeps the old
      /// values at -1.
      /// </summary>
      [Theory]
      [InlineData( OverwriteExistingValues.KeepExisting, 1, "old", "1.5" )]
      [InlineData( OverwriteExistingValues.Override, -1, "new", "2.5" )]
      [InlineData( OverwriteExistingValues.OverrideWithRecentValue, 1, "new", "2.5" )]
      [InlineData( OverwriteExistingValues.OverrideWithRecentValue, -1, "old", "1.5" )]
      public void AttributesMergeByTheOverwriteMode( OverwriteExistingValues mode, int importDays, string comment, string value )
      {
         var import = New( _Part, Sample.Day.AddDays( importDays ), [new Attribute( Batch, "B1" ), new Attribute( Comment, "new" ), new Attribute( Operator, "1" )], _Characteristic, _Other );
         import.Characteristics[0].Value!.Attributes = [new Attribute( Value, "2.5" )];

         var provider = Import( mode, null, import );

         Assert.Equal( 2, _Db.Measurements.Length );
         Assert.All( _Db.Measurements, m =>
         {
            Assert.Equal( comment, m.GetAttributeValue( Comment ) );
            // A catalogue value of "0" is replaced in every mode.
            Assert.Equal( "1", m.GetAttributeValue( Operator ) );
            Assert.Equal( value, m.Characteristics.Single( c => c.Uuid == _Characteristic.Uuid ).Value!.Attributes.Single().Value );
            // The value that the existing measurement lacks is added.
            Assert.Contains( m.Characteristics, c => c.Uuid == _Other.Uuid );
         } );
         var s = provider.Statistics;
         // Both measurements are updated and each gains the D value, so two values are added. Two
         // values count as updated only when 2.5 replaced 1.5.
         Assert.Equal( (2, 2, value == "2.5" ? 2 : 0), (s.UpdatedMeasurementCount, s.AddedValueCount, s.UpdatedValueCount) );
      }

      [Fact]
      public void ConcatenatedAttributesJoinTheExistingAndTheNewValue()
      {
         // The separator "; " puts the existing comment before the imported one, in both seed
         // measurements.
         Import( OverwriteExistingValues.Override, new Dictionary<ushort, string> { [Comment] = "; " }, New( _Part, Sample.Day, [new Attribute( Batch, "B1" ), new Attribute( Comment, "new" )], _Characteristic ) );

         Assert.All( _Db.Measurements, m => Assert.Equal( "old; new", m.GetAttributeValue( Comment ) ) );
      }

      [Fact]
      public void MeasurementsWithoutAKeyAttributeOrAMatchAreInserted()
      {
         // The first import has no key and is inserted as is. The two B2 imports match no existing
         // measurement, so together they add one more, giving four in total and two added.
         var provider = Import( OverwriteExistingValues.Override, null,
            New( _Part, Sample.Day, [new Attribute( Comment, "no key" )], _Characteristic ),
            New( _Part, Sample.Day, [new Attribute( Batch, "B2" ), new Attribute( Comment, "a" ), new Attribute( 999, "undefined" )], _Characteristic ),
            New( _Part, Sample.Day, [new Attribute( Batch, "B2" ), new Attribute( Comment, "b" )], _Characteristic ) );

         Assert.Equal( 4, _Db.Measurements.Length );
         Assert.Contains( _Db.Measurements, m => m.GetAttributeValue( Comment ) == "no key" );
         // The two measurements with the new key value become one, without the attribute that the configuration lacks.
         var merged = _Db.Measurements.Single( m => m.GetAttributeValue( Batch ) == "B2" );
         // Under Override the later B2 import's comment "b" wins. Attribute 999, which the
         // configuration lacks, is dropped.
         Assert.Equal( ("b", null), (merged.GetAttributeValue( Comment ), merged.GetAttributeValue( 999 )) );
         Assert.Equal( 2, provider.Statistics.AddedMeasurementCount );
      }

      [Fact]
      public void ATimeWithoutAZoneIsTakenAsLocalTime()
      {
         var measurement = New( _Part, null, [], _Characteristic );
         // The time text carries no offset.
         measurement.Attributes = [new Attribute( DefaultAttribute.Time, "2026-01-01T10:00:00" )];
         Import( OverwriteExistingValues.Override, null, measurement );

         // The expected text is the same wall-clock time written with the local offset of the
         // machine that runs the test, so the test holds in any time zone.
         var local = XmlConvert.ToString( new DateTime( 2026, 1, 1, 10, 0, 0, DateTimeKind.Local ), XmlDateTimeSerializationMode.RoundtripKind );
         Assert.Contains( local, _Db.Measurements.Select( m => m.GetAttributeValue( DefaultAttribute.Time ) ) );
      }

      /// <summary>
      /// Q exists in the target's model but not on its server, so writing Q.000000 is refused and
      /// the handler runs once. Retry first creates Q on the server, so both parts get a
      /// measurement. Skip goes on with R. Cancel stops before anything is written, as Q comes
      /// before R.
      /// </summary>
      [Theory]
      [InlineData( ErrorOption.Retry, "/Q/,/R/" )]
      [InlineData( ErrorOption.Skip, "/R/" )]
      [InlineData( ErrorOption.Cancel, "" )]
      public void TheErrorHandlerDecidesWhatFollowsARefusedWrite( ErrorOption answer, string written )
      {
         var (target, model, file, missingPart) = ArchiveWithAPartTheServerLacks();
         var messages = new List<string>();

         target.Provider().RestoreMeasurements( model, file, null, PathInformation.Root, null, OverwriteExistingValues.Override, null, null, e =>
         {
            messages.Add( e.Message );
            if (answer == ErrorOption.Retry)
               target.Server.CreateInspectionPlanEntities( [missingPart] ).Wait();
            return answer;
         }, [], [] );

         // A single message also shows that the retry raised no second error.
         Assert.Contains( "Q.000000", Assert.Single( messages ) );
         var parts = target.Plan.ToDictionary( p => p.Uuid, p => p.Path.ToString() );
         // Each written measurement is turned into its part's path, so the string lists one path
         // per measurement.
         Assert.Equal( written, string.Join( ",", target.Measurements.Select( m => parts[m.PartUuid] ).Order() ) );
      }

      [Fact]
      public void WithoutAnErrorHandlerTheRefusalReachesTheCaller()
      {
         var (target, model, file, _) = ArchiveWithAPartTheServerLacks();

         // With a null handler the refused write surfaces as an InvalidOperationException from the
         // call itself.
         Assert.Throws<InvalidOperationException>( () => target.Provider().RestoreMeasurements( model, file, null, PathInformation.Root, null, OverwriteExistingValues.Override, null, new CancelEventArgs(), null, [], [] ) );
      }

      [Fact]
      public void AnArchiveWithoutMetaDataIsReadInTheOldFormat()
      {
         // The archive holds no Qdb/Meta entries, only one measurement entry written directly as a
         // SOAP array, which RestoreMeasurements must still read.
         var file = System.IO.Path.Combine( System.IO.Path.GetTempPath(), Guid.NewGuid() + ".qdb" );
         using (var archive = ZipFile.Open( file, ZipArchiveMode.Create ))
         using (var stream = archive.CreateEntry( "Qdb/Measurements/P.000000" ).Open())
            SerializationHelper.WriteXML( stream, new[] { New( _Part, Sample.Day, [new Attribute( Comment, "old format" )], _Characteristic ).ToSoap() } );

         _Db.Provider().RestoreMeasurements( _Db.Model(), file, null, PathInformation.Root, null, OverwriteExistingValues.Override, null, null, null, [], [] );

         Assert.Contains( _Db.Measurements, m => m.GetAttributeValue( Comment ) == "old format" );
      }

      [Fact]
      public void UpdateCatalogueValuesCreatesNewAndUpdatesChangedEntries()
      {
         var model = _Db.Model();

         // Ordered by key, the result shows Anna renamed to Anna Maria, Ben kept, Carl created,
         // and the whitespace-only name not added.
         ImageProvider.UpdateCatalogueValues( model, new CatalogCollection( [Catalog( "unknown", "Anna Maria", "Ben", "Carl", " " )] ) );

         Assert.Equal( ["unknown", "Anna Maria", "Ben", "Carl"], model.Catalogs.Single().CatalogEntries.OrderBy( e => e.Key ).Select( e => e.ToString() ) );
      }

      private ImageProvider Import( OverwriteExistingValues mode, Dictionary<ushort, string>? concatenated, params DataMeasurement[] measurements )
      {
         // A fresh provider per call keeps the statistics to this import alone.
         var provider = _Db.Provider();
         var model = _Db.Model();
         provider.RestoreMeasurements( model, measurements, TestDatabase.Configuration, model.Catalogs, PathInformation.Root, new HashSet<ushort> { Batch }, mode, concatenated, null, null, null, "import.qdb" );
         return provider;
      }

      /// <summary>An archive of the parts Q and R, and a target whose model holds Q while its server does not.</summary>
      private static (TestDatabase Target, InspectionPlanModel Model, string File, InspectionPlanBase MissingPart) ArchiveWithAPartTheServerLacks()
      {
         var source = new TestDatabase();
         var q = source.Add( Path( "Q" ) );
         var r = source.Add( Path( "R" ) );
         source.Measure( q, Sample.Day, [], source.Add( Path( "Q", "C" ) ) );
         source.Measure( r, Sample.Day, [], source.Add( Path( "R", "C" ) ) );
         var file = source.Backup( [q.Path, r.Path] );

         var target = new TestDatabase();
         target.Add( Path( "R" ) );
         target.Add( Path( "R", "C" ) );
         var model = new InspectionPlanModel( target.Server );
         // This part gets a new UUID that the target server has never seen, while R exists on both
         // the model and the server.
         var missingPart = new InspectionPlanPart { Path = q.Path, Uuid = Guid.NewGuid() };
         model.Initialize( target.Connection, TestDatabase.Configuration, target.Server.GetAllCatalogs().Result, [missingPart, new InspectionPlanCharacteristic { Path = Path( "Q", "C" ), Uuid = Guid.NewGuid() }], null );
         return (target, model, file, missingPart);
      }
   }
}
