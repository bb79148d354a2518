// Stand-in for the quality database server: an in-memory database that answers the library's REST client
// interfaces and opens itself as the database of any connection. It stores parts, characteristics, measurements
// with their values, catalogues and raw data files, and evaluates the queries that the library sends.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DataService.Converters;
using RawDataService.Converters;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Client;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Api.RawDataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Common.Security.Cryptography;
using Zenlelio.WELVIREL.PiWeb.Connection.Models;
using Zenlelio.WELVIREL.PiWeb.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.RawDataService.Rest;
using Attribute = Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest.Attribute;

namespace Zenlelio.WELVIREL.PiWeb.Server
{
   /// <summary>An in-memory quality database, standing in for the server.</summary>
   public sealed class InMemoryQualityDatabase : IQualityDatabaseFactory, IQualityDatabase, IInternalDataServiceRestClient, IInternalRawDataServiceRestClient
   {
      private static readonly Comparer<string> ValueComparer = Comparer<string>.Create( CompareValues );

      private readonly Configuration _Configuration;
      private readonly List<Catalog> _Catalogs;
      private readonly Dictionary<PathInformation, InspectionPlanBase> _Plan = [];
      private readonly Dictionary<Guid, DataMeasurement> _Measurements = [];
      private readonly Dictionary<RawDataTargetEntity, List<(RawDataInformation Info, byte[] Data)>> _RawData = new( RawDataTargetEntityComparer.Default );

      /// <summary>Initializes a new instance of the <see cref="InMemoryQualityDatabase"/> class that holds the root part alone.</summary>
      public InMemoryQualityDatabase( Configuration configuration, CatalogCollection catalogs )
      {
         _Configuration = configuration;
         _Catalogs = catalogs.Select( c => c.ToSoap().ToRest() ).ToList();
         _Plan.Add( PathInformation.Root, new InspectionPlanPart { Uuid = Guid.NewGuid() } );
      }

      /// <summary>The features the server reports.</summary>
      public string[] FeatureList { get; set; } = [];

      /// <inheritdoc />
      public IInternalDataServiceRestClient DataServiceRest => this;

      /// <inheritdoc />
      public IInternalRawDataServiceRestClient RawDataServiceRest => this;

      /// <inheritdoc />
      public IQualityDatabase CreateQualityDatabase( DatabaseConnection connection, ILoginRequestHandler loginRequestHandler ) => this;

      /// <inheritdoc />
      public void Dispose()
      {
      }

      /// <inheritdoc />
      public Task<Configuration> GetConfiguration() => Task.FromResult( _Configuration.ToSoap().ToRest() );

      /// <inheritdoc />
      public Task<CatalogCollection> GetAllCatalogs() => Task.FromResult( new CatalogCollection( _Catalogs.Select( c => c.ToSoap().ToRest() ) ) );

      /// <inheritdoc />
      public Task<ServiceInformation> GetServiceInformation() => Task.FromResult( new ServiceInformation { FeatureList = FeatureList.ToArray() } );

      /// <inheritdoc />
      public Task<InspectionPlanBase[]> GetInspectionPlan( PathInformation path, bool partsOnly ) =>
         Task.FromResult( _Plan.Values.Where( i => i.Path.Take( path.Count() ).SequenceEqual( path ) && (!partsOnly || i is InspectionPlanPart) ).Select( i => i.ToSoap().ToRest() ).ToArray() );

      /// <inheritdoc />
      public Task CreateInspectionPlanEntities( InspectionPlanBase[] entities ) => UpdateInspectionPlanEntities( entities );

      /// <inheritdoc />
      public Task UpdateInspectionPlanEntities( InspectionPlanBase[] entities )
      {
         foreach (var entity in entities)
            _Plan[entity.Path] = entity.ToSoap().ToRest();
         return Task.CompletedTask;
      }

      /// <inheritdoc />
      public Task<SimpleMeasurement[]> GetMeasurements( PathInformation? path, MeasurementFilterAttributes filter )
      {
         var result = Select( path, filter );
         // Sorting is stable, so sorting by the last key first leaves the first key deciding.
         foreach (var order in Enumerable.Reverse( filter.OrderBy ))
         {
            string Key( DataMeasurement m ) => m.GetAttributeValue( order.Attribute ) ?? "";
            result = order.Direction == OrderDirection.Asc ? result.OrderBy( Key, ValueComparer ) : result.OrderByDescending( Key, ValueComparer );
         }

         if (filter.LimitResult >= 0)
            result = result.Take( filter.LimitResult );
         return Task.FromResult( result.Select( m => new SimpleMeasurement { Uuid = m.Uuid, PartUuid = m.PartUuid, Attributes = Requested( m.Attributes, filter.RequestedMeasurementAttributes ) } ).ToArray() );
      }

      /// <inheritdoc />
      public Task<DataMeasurement[]> GetMeasurementValues( PathInformation? path, MeasurementValueFilterAttributes filter ) =>
         Task.FromResult( Select( path, filter ).Select( m => new DataMeasurement
         {
            Uuid = m.Uuid,
            PartUuid = m.PartUuid,
            Attributes = Requested( m.Attributes, filter.RequestedMeasurementAttributes ),
            Characteristics = m.Characteristics.Select( c => new DataCharacteristic
            {
               Uuid = c.Uuid,
               Path = c.Path,
               Value = c.Value is null ? null : new DataValue { Attributes = Requested( c.Value.Attributes, filter.RequestedValueAttributes ) }
            } ).ToArray()
         } ).ToArray() );

      /// <inheritdoc />
      public Task CreateMeasurementValues( DataMeasurement[] measurements )
      {
         var existing = measurements.FirstOrDefault( m => _Measurements.ContainsKey( m.Uuid ) );
         if (existing is not null)
            throw new InvalidOperationException( $"The measurement {existing.Uuid} exists already." );
         return UpdateMeasurementValues( measurements );
      }

      /// <inheritdoc />
      public Task UpdateMeasurementValues( DataMeasurement[] measurements )
      {
         var orphan = measurements.FirstOrDefault( m => !_Plan.Values.Any( p => p.Uuid == m.PartUuid && p is InspectionPlanPart ) );
         if (orphan is not null)
            throw new InvalidOperationException( $"The part {orphan.PartUuid} of measurement {orphan.Uuid} does not exist." );

         foreach (var measurement in measurements)
            _Measurements[measurement.Uuid] = measurement.ToSoap().ToRest();
         return Task.CompletedTask;
      }

      /// <inheritdoc />
      public Task DeleteMeasurementsByUuid( Guid[] uuids )
      {
         foreach (var uuid in uuids)
            _Measurements.Remove( uuid );
         return Task.CompletedTask;
      }

      /// <inheritdoc />
      public Task CreateCatalogEntries( Guid catalogUuid, CatalogEntry[] entries )
      {
         StoreEntries( FindCatalog( catalogUuid ), entries );
         return Task.CompletedTask;
      }

      /// <inheritdoc />
      public Task UpdateCatalogs( Catalog[] catalogs )
      {
         foreach (var catalog in catalogs)
         {
            var stored = FindCatalog( catalog.Uuid );
            stored.Name = catalog.Name;
            stored.ValidAttributes = catalog.ValidAttributes.ToArray();
            StoreEntries( stored, catalog.CatalogEntries );
         }

         return Task.CompletedTask;
      }

      /// <inheritdoc />
      public Task<RawDataInformation[]> ListRawData( RawDataTargetEntity[] targets ) =>
         Task.FromResult( targets.SelectMany( t => _RawData.GetValueOrDefault( t ) ?? [] ).Select( f => RawDataInformationExtensions.ToSoap( f.Info ).ToRest() ).ToArray() );

      /// <inheritdoc />
      public Task<byte[]> GetRawData( RawDataInformation info ) => Task.FromResult( _RawData[info.Target].Single( f => f.Info.Key == info.Key ).Data.ToArray() );

      /// <inheritdoc />
      public Task CreateRawData( RawDataInformation info, byte[] data )
      {
         var stored = RawDataInformationExtensions.ToSoap( info ).ToRest();
         if (!_RawData.TryGetValue( stored.Target, out var files ))
            _RawData.Add( stored.Target, files = [] );

         stored.Key = files.Count == 0 ? 0 : files.Max( f => f.Info.Key ) + 1;
         stored.MD5 = HashBuilder.ComputeHash( data );
         stored.Size = data.Length;
         files.Add( (stored, data.ToArray()) );
         return Task.CompletedTask;
      }

      private IEnumerable<DataMeasurement> Select( PathInformation? path, AbstractMeasurementFilterAttributes filter )
      {
         var part = path is null ? null : _Plan.GetValueOrDefault( path );
         return _Measurements.Values.Where( m => (path is null || m.PartUuid == part?.Uuid)
                                                && (filter.MeasurementUuids is null || filter.MeasurementUuids.Contains( m.Uuid ))
                                                && (filter.SearchCondition is null || Matches( filter.SearchCondition, m )) );
      }

      private static bool Matches( GenericSearchCondition condition, SimpleMeasurement measurement )
      {
         if (condition is GenericSearchAnd and)
            return and.Conditions.All( c => Matches( c, measurement ) );

         var attributeCondition = (GenericSearchAttributeCondition) condition;
         var comparison = CompareValues( measurement.GetAttributeValue( attributeCondition.Attribute ) ?? "", attributeCondition.Value );
         return attributeCondition.Operation switch
         {
            Operation.Equal => comparison == 0,
            Operation.IsDifferentFrom => comparison != 0,
            Operation.GreaterThanOrEqual => comparison >= 0,
            _ => comparison <= 0
         };
      }

      /// <summary>Compares numbers as numbers, dates as dates and anything else as text.</summary>
      private static int CompareValues( string? a, string? b )
      {
         if (double.TryParse( a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x ) && double.TryParse( b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y ))
            return x.CompareTo( y );
         if (DateTimeOffset.TryParse( a, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var s ) && DateTimeOffset.TryParse( b, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t ))
            return s.CompareTo( t );
         return string.CompareOrdinal( a, b );
      }

      private static Attribute[] Requested( Attribute[] attributes, AttributeSelector? selector ) =>
         selector?.Attributes is { } keys ? attributes.Where( a => keys.Contains( a.Key ) ).ToArray() : attributes.ToArray();

      private Catalog FindCatalog( Guid uuid ) => _Catalogs.FirstOrDefault( c => c.Uuid == uuid ) ?? throw new InvalidOperationException( $"The catalogue {uuid} does not exist." );

      private static void StoreEntries( Catalog catalog, CatalogEntry[] entries ) =>
         catalog.CatalogEntries = catalog.CatalogEntries.Where( e => entries.All( n => n.Key != e.Key ) )
            .Concat( entries.Select( e => new CatalogEntry { Key = e.Key, Attributes = e.Attributes.ToArray() } ) ).ToArray();
   }
}
