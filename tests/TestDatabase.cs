/*
 * Builds an in-memory quality database with a fixed attribute configuration and an operator
 * catalogue. Its helpers create plan entities, measurements and raw data, blocking until the
 * server has stored them, read them back, and write and inspect backup zip files. Sample fills
 * such a database with two parts, two characteristics, two measurements and three raw files,
 * created in an order that lets each item refer to earlier ones. A module initializer sets the
 * process time zone to Berlin before any test runs.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Data;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Api.RawDataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Common.ProgressNotification;
using Zenlelio.WELVIREL.PiWeb.Connection.Models;
using Zenlelio.WELVIREL.PiWeb.Connection.Models.Login.RequestHandlers;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;
using Zenlelio.WELVIREL.PiWeb.Serialization.Xml;
using Zenlelio.WELVIREL.PiWeb.Server;
using Attribute = Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest.Attribute;

namespace Zenlelio.WELVIREL.PiWeb.QdbImage.Tests
{
   /// <summary>A database of the server stand-in with the configuration and the operator catalogue that the tests share.</summary>
   internal sealed class TestDatabase
   {
      public const ushort Operator = 8, Batch = 9, Comment = 10, Value = 1, Number = 1001, Name = 2;
      public static readonly Guid Operators = new( "5b0f3a52-8c1e-4f57-9d0a-2e6b7c1d4a90" );

      public TestDatabase( params string[] operators )
      {
         Server = new InMemoryQualityDatabase( Configuration, new CatalogCollection( [Catalog( operators )] ) );
      }

      /// <summary>
      /// The property has an expression body, so each read returns a new Configuration, and the
      /// constructor and every test that reads it get separate instances.
      /// </summary>
      public static Configuration Configuration => new()
      {
         PartAttributes = [new AttributeDefinition { Key = Number }],
         MeasurementAttributes = [new AttributeDefinition { Key = DefaultAttribute.Time }, new CatalogAttributeDefinition { Key = Operator, Catalog = Operators }, new AttributeDefinition { Key = Batch }, new AttributeDefinition { Key = Comment }],
         ValueAttributes = [new AttributeDefinition { Key = Value }],
         CatalogAttributes = [new AttributeDefinition { Key = Name }]
      };

      public InMemoryQualityDatabase Server { get; }

      public DatabaseConnection Connection { get; } = new();

      /// <summary>
      /// Blocks on the task, and reads the plan below the root.
      /// </summary>
      public InspectionPlanBase[] Plan => Server.GetInspectionPlan( PathInformation.Root, false ).Result;

      public DataMeasurement[] Measurements => Server.GetMeasurementValues( null, new MeasurementValueFilterAttributes() ).Result;

      /// <summary>
      /// Entry keys are the positions of the names, so Sample's "unknown", "Anna" and "Ben" get the
      /// keys 0, 1 and 2.
      /// </summary>
      public static Catalog Catalog( params string[] names ) => new()
      {
         Uuid = Operators,
         ValidAttributes = [Name],
         CatalogEntries = names.Select( ( n, i ) => new CatalogEntry { Key = (short) i, Attributes = [new Attribute( Name, n )] } ).ToArray()
      };

      /// <summary>The path of the slash-separated parts, with a characteristic below them where one is named.</summary>
      public static PathInformation Path( string parts, string? characteristic = null ) =>
         new( parts.Split( '/', StringSplitOptions.RemoveEmptyEntries ).Select( p => new PathElement( InspectionPlanEntity.Part, p ) )
            .Concat( characteristic is null ? [] : [new PathElement( InspectionPlanEntity.Characteristic, characteristic )] ) );

      /// <summary>
      /// A path of type Part yields a part, and any other path yields a characteristic; the item
      /// gets a new Uuid and is returned only after the server has stored it.
      /// </summary>
      public InspectionPlanBase Add( PathInformation path, params Attribute[] attributes )
      {
         InspectionPlanBase item = path.Type == InspectionPlanEntity.Part ? new InspectionPlanPart() : new InspectionPlanCharacteristic();
         item.Path = path;
         item.Uuid = Guid.NewGuid();
         item.Attributes = attributes;
         Server.CreateInspectionPlanEntities( [item] ).Wait();
         return item;
      }

      public DataMeasurement Measure( InspectionPlanBase part, DateTime? time, Attribute[] attributes, params InspectionPlanBase[] characteristics )
      {
         var measurement = New( part, time, attributes, characteristics );
         Server.CreateMeasurementValues( [measurement] ).Wait();
         return measurement;
      }

      /// <summary>
      /// Unlike Measure, this builds the measurement without storing it; the value of every
      /// characteristic holds 1.5 under the Value key.
      /// </summary>
      public static DataMeasurement New( InspectionPlanBase part, DateTime? time, Attribute[] attributes, params InspectionPlanBase[] characteristics )
      {
         var measurement = new DataMeasurement
         {
            Uuid = Guid.NewGuid(),
            PartUuid = part.Uuid,
            Attributes = attributes,
            Characteristics = characteristics.Select( c => new DataCharacteristic { Uuid = c.Uuid, Path = c.Path, Value = new DataValue { Attributes = [new Attribute( Value, "1.5" )] } } ).ToArray()
         };
         measurement.Time = time;
         return measurement;
      }

      /// <summary>
      /// The file content is the UTF-8 bytes of its name, so Files returns the names that were
      /// added to that target.
      /// </summary>
      public void AddFile( RawDataEntity entity, object uuid, string name ) =>
         Server.CreateRawData( new RawDataInformation { Target = new RawDataTargetEntity( entity, uuid.ToString()! ), FileName = name }, Encoding.UTF8.GetBytes( name ) ).Wait();

      public string[] Files( RawDataEntity entity, object uuid ) =>
         Server.ListRawData( [new RawDataTargetEntity( entity, uuid.ToString()! )] ).Result.Select( i => Encoding.UTF8.GetString( Server.GetRawData( i ).Result ) ).ToArray();

      /// <summary>
      /// The server fills all three service slots of the provider.
      /// </summary>
      public ImageProvider Provider( INotifier? notifier = null ) => new( Server, Connection, Server, Server, notifier );

      /// <summary>
      /// Connects with the empty login handler, then fetches every entity before returning the
      /// model.
      /// </summary>
      public InspectionPlanModel Model()
      {
         var model = new InspectionPlanModel( Server );
         model.Connect( Connection, EmptyLoginRequestHandler.Instance );
         model.FetchAll( null, true );
         return model;
      }

      public string Backup( PathInformation[] paths, BackupOptions? options = null, Guid[]? measurements = null, bool cancel = false )
      {
         options ??= new BackupOptions();
         // A fresh temporary file name replaces any FileName in the given options, and the call
         // changes the caller's options object; the returned path is meant for Entries or
         // ArchivedMeasurements.
         options.FileName = System.IO.Path.Combine( System.IO.Path.GetTempPath(), Guid.NewGuid() + ".qdb" );
         // Passing cancel as true hands the backup a CancelEventArgs that is already cancelled.
         Provider().BackupToZipFile( paths, measurements, options, new Version( 1, 1 ), new CancelEventArgs( cancel ), null );
         return options.FileName;
      }

      public static string[] Entries( string file )
      {
         using var archive = ZipFile.OpenRead( file );
         return archive.Entries.Select( e => e.FullName ).ToArray();
      }

      /// <summary>The archived measurements by the name of their entry.</summary>
      public static Dictionary<string, DataService.Soap.DataMeasurementList> ArchivedMeasurements( string file )
      {
         using var archive = ZipFile.OpenRead( file );
         // ToDictionary reads every matching entry right away, before the using statement disposes
         // the archive; only entries under Qdb/Measurements/ are deserialized.
         return archive.Entries.Where( e => e.FullName.StartsWith( "Qdb/Measurements/" ) ).ToDictionary( e => e.FullName, e =>
         {
            using var reader = XmlReader.Create( e.Open() );
            return SerializationHelper.GetObject<DataService.Soap.DataMeasurementList>( reader, "http://schemas.dataservice.example/DataService" );
         } );
      }
   }

   /// <summary>Runs the tests in a time zone ahead of UTC, so that a time read in the wrong zone shows.</summary>
   internal static class TimeZoneSetup
   {
      /// <summary>
      /// Runs once when the test assembly loads, before any test.
      /// </summary>
      [ModuleInitializer]
      internal static void UseCentralEuropeanTime()
      {
         Environment.SetEnvironmentVariable( "TZ", "Europe/Berlin" );
         // Dropping the cached data makes TimeZoneInfo.Local look up the zone again after TZ has
         // changed.
         TimeZoneInfo.ClearCachedData();
      }
   }

   /// <summary>A part with a characteristic and a sub-part with a characteristic, a measurement of each part and raw data of each kind.</summary>
   internal sealed class Sample
   {
      /// <summary>
      /// Midnight UTC, which the Berlin zone set above shows as a later local hour.
      /// </summary>
      public static readonly DateTime Day = new( 2026, 1, 1, 0, 0, 0, DateTimeKind.Utc );

      /// <summary>
      /// Parts come before their characteristics, and both come before the measurements and files
      /// that refer to their Uuids.
      /// </summary>
      public Sample()
      {
         Top = Db.Add( TestDatabase.Path( "Top" ), new Attribute( TestDatabase.Number, "7" ) );
         C1 = Db.Add( TestDatabase.Path( "Top", "C1" ) );
         Sub = Db.Add( TestDatabase.Path( "Top/Sub" ) );
         C2 = Db.Add( TestDatabase.Path( "Top/Sub", "C2" ) );
         // The operator value 2 equals the key that the catalogue gives to "Ben"; M2 lies one day
         // after M1 and has no attributes.
         M1 = Db.Measure( Top, Day, [new Attribute( TestDatabase.Operator, "2" )], C1 );
         M2 = Db.Measure( Sub, Day.AddDays( 1 ), [], C2 );
         Db.AddFile( RawDataEntity.Part, Top.Uuid, "part.txt" );
         Db.AddFile( RawDataEntity.Measurement, M1.Uuid, "measurement.txt" );
         // Raw data of a measured value is addressed by a single Uuid combined from the
         // measurement and the characteristic.
         Db.AddFile( RawDataEntity.MeasurementValue, RawDataHelper.CreateRawDataEntityValueUuid( M1.Uuid, C1.Uuid ), "value.txt" );
      }

      /// <summary>
      /// The property initializer runs before the constructor body, so Db already exists when the
      /// constructor fills it.
      /// </summary>
      public TestDatabase Db { get; } = new( "unknown", "Anna", "Ben" );
      public InspectionPlanBase Top { get; }
      public InspectionPlanBase C1 { get; }
      public InspectionPlanBase Sub { get; }
      public InspectionPlanBase C2 { get; }
      public DataMeasurement M1 { get; }
      public DataMeasurement M2 { get; }
   }
}
