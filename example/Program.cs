// The README's example: backs up a part of one in-memory database to a .qdb file and restores it into another.

using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Data;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Api.RawDataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Common.ProgressNotification;
using Zenlelio.WELVIREL.PiWeb.Connection.Models;
using Zenlelio.WELVIREL.PiWeb.Connection.Models.Login.RequestHandlers;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;
using Zenlelio.WELVIREL.PiWeb.QdbImage;
using Zenlelio.WELVIREL.PiWeb.Server;
using Attribute = Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest.Attribute;

// Measurements store the operator as the key of a catalogue entry, not as a name, and each
// measured value carries only the ValueKey attribute.
const ushort OperatorKey = 8, ValueKey = 1;
// One catalogue uuid is shared by the configuration and both databases' catalogues, so the
// operator attribute in the archive and in the target points to the same catalogue.
var operators = Guid.NewGuid();
var configuration = new Configuration
{
   MeasurementAttributes = [new AttributeDefinition { Key = DefaultAttribute.Time }, new CatalogAttributeDefinition { Key = OperatorKey, Catalog = operators }],
   ValueAttributes = [new AttributeDefinition { Key = ValueKey }],
   CatalogAttributes = [new AttributeDefinition { Key = 9 }]
};
// Entry keys come from each name's position: three names get keys 0, 1 and 2, two names get 0 and
// 1. Attribute 9 holds the name and matches CatalogAttributes and ValidAttributes.
Catalog Operators( params string[] names ) => new()
{
   Uuid = operators,
   Name = "Operators",
   ValidAttributes = [9],
   CatalogEntries = names.Select( ( name, i ) => new CatalogEntry { Key = (short) i, Attributes = [new Attribute( 9, name )] } ).ToArray()
};

// The source database: a part with a sub-part, two characteristics, two measurements and three raw data files.
var source = new InMemoryQualityDatabase( configuration, new CatalogCollection( [Operators( "unknown", "Anna", "Ben" )] ) );
// Each path lists every element from the root down, so a child's path repeats its parent's
// elements.
PathInformation Path( params (InspectionPlanEntity Type, string Name)[] elements ) => new( elements.Select( e => new PathElement( e.Type, e.Name ) ) );
var engine = new InspectionPlanPart { Uuid = Guid.NewGuid(), Path = Path( (InspectionPlanEntity.Part, "Engine") ) };
var piston = new InspectionPlanPart { Uuid = Guid.NewGuid(), Path = Path( (InspectionPlanEntity.Part, "Engine"), (InspectionPlanEntity.Part, "Piston") ) };
var bore = new InspectionPlanCharacteristic { Uuid = Guid.NewGuid(), Path = Path( (InspectionPlanEntity.Part, "Engine"), (InspectionPlanEntity.Characteristic, "Bore") ) };
var length = new InspectionPlanCharacteristic { Uuid = Guid.NewGuid(), Path = Path( (InspectionPlanEntity.Part, "Engine"), (InspectionPlanEntity.Part, "Piston"), (InspectionPlanEntity.Characteristic, "Length") ) };
// Wait blocks because the top-level statements run synchronously; the later steps need the
// entities to exist.
source.CreateInspectionPlanEntities( [engine, piston, bore, length] ).Wait();

// The time is written in the round-trip "o" format and the operator as catalogue key text; the
// characteristic's path is copied in with its uuid.
DataMeasurement Measurement( InspectionPlanBase part, InspectionPlanBase characteristic, DateTime time, string operatorKey, string value ) => new()
{
   Uuid = Guid.NewGuid(),
   PartUuid = part.Uuid,
   Attributes = [new Attribute( DefaultAttribute.Time, time.ToString( "o" ) ), new Attribute( OperatorKey, operatorKey )],
   Characteristics = [new DataCharacteristic { Uuid = characteristic.Uuid, Path = characteristic.Path, Value = new DataValue { Attributes = [new Attribute( ValueKey, value )] } }]
};
// The measurement is kept because its uuid addresses two raw data files below. Operator key 2 is
// the third name in the source catalogue, a key the target catalogue does not have.
var first = Measurement( engine, bore, new DateTime( 2026, 3, 1, 8, 0, 0, DateTimeKind.Utc ), "2", "42.01" );
source.CreateMeasurementValues( [first, Measurement( piston, length, new DateTime( 2026, 3, 2, 9, 30, 0, DateTimeKind.Utc ), "1", "118.5" )] ).Wait();

// The text is stored as UTF-8 bytes, the encoding used to read it back at the end.
void AddFile( InMemoryQualityDatabase database, RawDataEntity entity, string uuid, string name, string text ) =>
   database.CreateRawData( new RawDataInformation { Target = new RawDataTargetEntity( entity, uuid ), FileName = name }, Encoding.UTF8.GetBytes( text ) ).Wait();
AddFile( source, RawDataEntity.Part, engine.Uuid.ToString(), "drawing.txt", "The drawing of the engine." );
AddFile( source, RawDataEntity.Measurement, first.Uuid.ToString(), "report.txt", "The report of the first measurement." );
// Raw data of a single value is addressed by one uuid built from the measurement's and the
// characteristic's uuids.
AddFile( source, RawDataEntity.MeasurementValue, RawDataHelper.CreateRawDataEntityValueUuid( first.Uuid, bore.Uuid ), "photo.txt", "A photo of the bore." );

var notifier = new Notifier();
// Empty messages are skipped, so progress steps without a pushed message print nothing.
notifier.Notified += ( message, progress ) =>
{
   // Example: a progress of 42.5 prints as "[ 42.5 %]", padded to five characters with one
   // decimal.
   if (message.Length > 0)
      Console.WriteLine( $"  [{progress,5:0.0} %] {message}" );
};
var connection = new DatabaseConnection { ConnectionType = DatabaseConnectionType.Http };
var file = System.IO.Path.Combine( System.IO.Path.GetTempPath(), "example.qdb" );

Console.WriteLine( "Backing up /Engine/ to " + file );
new ImageProvider( source, connection, source, source, notifier )
   .BackupToZipFile( [engine.Path], null, new BackupOptions { FileName = file }, new Version( 1, 1 ), new CancelEventArgs(), null );

Console.WriteLine( "Archive entries:" );
// The using block closes the archive before the restore opens the same file.
using (var archive = ZipFile.OpenRead( file ))
   foreach (var entry in archive.Entries)
      Console.WriteLine( $"  {entry.FullName} ({entry.Length} bytes)" );

// The target database knows other operators, so the restore maps the catalogue values onto its own entries.
var target = new InMemoryQualityDatabase( configuration, new CatalogCollection( [Operators( "unknown", "Ben" )] ) );
// The model is connected to the target before Restore receives it.
var model = new InspectionPlanModel( target );
model.Connect( connection, EmptyLoginRequestHandler.Instance );
var destination = Path( (InspectionPlanEntity.Part, "Restored") );

Console.WriteLine( "Restoring below " + destination );
var provider = new ImageProvider( target, connection, target, target, notifier );
// Restore fills the Statistics read next.
provider.Restore( model, file, destination );

var statistics = provider.Statistics;
Console.WriteLine( $"Statistics: {statistics.TotalPartCount} parts and {statistics.TotalCharacteristicCount} characteristics in the archive; " +
                   $"added {statistics.AddedPartCount} parts, {statistics.AddedCharacteristicCount} characteristics, " +
                   $"{statistics.AddedMeasurementCount} measurements and {statistics.AddedValueCount} values" );

Console.WriteLine( "The target database now holds:" );
// Asking from the root with partsOnly off returns every part and characteristic.
var plan = target.GetInspectionPlan( PathInformation.Root, false ).Result;
foreach (var item in plan.OrderBy( i => i.Path.ToString() ))
   Console.WriteLine( $"  {( item is InspectionPlanPart ? "part" : "characteristic" ),-14} {item.Path}" );
var measurements = target.GetMeasurementValues( null, new MeasurementValueFilterAttributes() ).Result;
foreach (var measurement in measurements)
{
   // Single throws unless the measurement's part is among the listed entities exactly once.
   var part = plan.Single( p => p.Uuid == measurement.PartUuid );
   // Each value is expected to hold exactly one attribute, ValueKey; a characteristic without a
   // value prints an empty value.
   var values = string.Join( ", ", measurement.Characteristics.Select( c => $"{c.Path} = {c.Value?.Attributes.Single().Value}" ) );
   // The operator prints as the stored catalogue key, so the output shows which target entry the
   // restore chose.
   Console.WriteLine( $"  measurement of {part.Path} at {measurement.Time:u} by operator {measurement.GetAttributeValue( OperatorKey )}: {values}" );
}
// Single throws unless the target holds exactly one catalogue.
Console.WriteLine( "  operators: " + string.Join( ", ", target.GetAllCatalogs().Result.Single().CatalogEntries.Select( e => $"{e.Key} = {e}" ) ) );
// Collects every raw data owner: each part or characteristic, each measurement, and each measured
// value with the combined uuid used when adding the photo.
var targets = plan.Select( p => new RawDataTargetEntity( p is InspectionPlanPart ? RawDataEntity.Part : RawDataEntity.Characteristic, p.Uuid.ToString() ) )
   .Concat( measurements.Select( m => RawDataTargetEntity.CreateForMeasurement( m.Uuid ) ) )
   .Concat( measurements.SelectMany( m => m.Characteristics, ( m, c ) => new RawDataTargetEntity( RawDataEntity.MeasurementValue, RawDataHelper.CreateRawDataEntityValueUuid( m.Uuid, c.Uuid ) ) ) );
// Each file's bytes are fetched separately and decoded as UTF-8, as they were written.
foreach (var info in target.ListRawData( targets.ToArray() ).Result)
   Console.WriteLine( $"  raw data of the {info.Target.Entity}: {info.FileName}, \"{Encoding.UTF8.GetString( target.GetRawData( info ).Result )}\"" );
