using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Client;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Data;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Api.RawDataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Connection.Models;
using Zenlelio.WELVIREL.PiWeb.Connection.Models.Login.RequestHandlers;
using Zenlelio.WELVIREL.PiWeb.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan.RawData;

namespace Zenlelio.WELVIREL.PiWeb.InspectionPlan
{
   /// <summary>The inspection plan of a database, or the part of it that has been fetched, with its configuration and catalogues.</summary>
   public abstract class AbstractInspectionPlanModel
   {
      private readonly bool _PartsOnly;
      private readonly Dictionary<PathInformation, ModelEntity> _EntitiesByPath = [];
      private readonly Dictionary<Guid, ModelEntity> _EntitiesByUuid = [];
      private readonly HashSet<PathInformation> _FetchedPaths = [];
      private IQualityDatabase? _Database;

      /// <summary>Initializes a new instance of the <see cref="AbstractInspectionPlanModel"/> class.</summary>
      /// <param name="qualityDatabaseFactory">The object which creates instances of quality databases.</param>
      /// <param name="partsOnly">Whether the model holds parts alone.</param>
      protected AbstractInspectionPlanModel( IQualityDatabaseFactory qualityDatabaseFactory, bool partsOnly )
      {
         QualityDatabaseFactory = qualityDatabaseFactory;
         _PartsOnly = partsOnly;
      }

      /// <summary>The object which creates instances of quality databases.</summary>
      public IQualityDatabaseFactory QualityDatabaseFactory { get; }

      /// <summary>The connection of the database.</summary>
      public DatabaseConnection Connection { get; private set; } = new();

      /// <summary>The attribute configuration of the database.</summary>
      public Configuration Configuration { get; private set; } = new();

      /// <summary>The catalogues of the database.</summary>
      public CatalogCollection Catalogs { get; private set; } = new();

      /// <summary>What the server tells of itself.</summary>
      public ServiceInformation ServiceInformation { get; private set; } = new();

      /// <summary>Reads the raw data files of the database.</summary>
      public RawDataModel RawDataModel => new( Database.RawDataServiceRest );

      internal IInternalDataServiceRestClient DataService => Database.DataServiceRest;

      private IQualityDatabase Database => _Database ??= QualityDatabaseFactory.CreateQualityDatabase( Connection, LoginRequestHandlerFactory.CreateWithoutContext() );

      /// <summary>The entity at the <paramref name="path"/>; null where the model holds none.</summary>
      public IInspectionPlanEntity? this[ PathInformation path ] => _EntitiesByPath.GetValueOrDefault( path );

      /// <summary>The entity with the <paramref name="uuid"/>; null where the model holds none.</summary>
      public IInspectionPlanEntity? this[ Guid uuid ] => _EntitiesByUuid.GetValueOrDefault( uuid );

      /// <summary>Opens the database and loads its configuration, catalogues and service information.</summary>
      public void Connect( DatabaseConnection connection, ILoginRequestHandler loginRequestHandler )
      {
         Connection = connection;
         _Database = QualityDatabaseFactory.CreateQualityDatabase( connection, loginRequestHandler );
         Configuration = DataService.GetConfiguration().Result;
         Catalogs = DataService.GetAllCatalogs().Result;
         ServiceInformation = DataService.GetServiceInformation().Result;
      }

      /// <summary>Fills the model with the <paramref name="items"/>; a later <see cref="FetchAll"/> reaches the database of the <paramref name="connection"/>.</summary>
      public void Initialize( DatabaseConnection connection, Configuration configuration, CatalogCollection catalogs, IEnumerable<InspectionPlanBase> items, VersionInfo? versionInfo )
      {
         Connection = connection;
         _Database = null;
         Configuration = configuration;
         Catalogs = catalogs;
         _EntitiesByPath.Clear();
         _EntitiesByUuid.Clear();
         _FetchedPaths.Clear();
         Store( items );
      }

      /// <summary>
      /// Loads everything at and below the <paramref name="paths"/>, all of the plan where none is given. Without
      /// <paramref name="refresh"/>, a path at or below a path fetched before is not loaded again.
      /// </summary>
      public void FetchAll( CancelEventArgs? cancel, bool refresh, params PathInformation[] paths )
      {
         foreach (var path in paths.Length == 0 ? [PathInformation.Root] : paths)
         {
            if (cancel?.Cancel == true)
               return;
            if (!refresh && _FetchedPaths.Any( path.IsAtOrBelow ))
               continue;

            Store( DataService.GetInspectionPlan( path, _PartsOnly ).Result );
            _FetchedPaths.Add( path );
         }
      }

      /// <summary>The entities below the <paramref name="path"/>, parents before their children.</summary>
      /// <param name="path">The start path.</param>
      /// <param name="mode">Which entities to return.</param>
      /// <param name="partsOnly">Whether to return parts alone.</param>
      public IEnumerable<IInspectionPlanEntity> EnumerateDescendants( PathInformation path, EnumerationMode mode, bool partsOnly = false )
      {
         var depth = path.Count();
         return _EntitiesByPath.Values
            .Where( e => e.Path.IsAtOrBelow( path ) && (mode == EnumerationMode.IncludeStartEntity || !e.Path.Equals( path )) )
            .Where( e => mode != EnumerationMode.IncludeOnlyPartsDirectory || e.Path.Skip( depth ).All( element => element.Type == InspectionPlanEntity.Characteristic ) )
            .Where( e => !partsOnly || e.IsPart() )
            .OrderBy( e => e.Path.Count() );
      }

      /// <summary>Reloads the catalogues from the database.</summary>
      public async Task RefreshCatalogues()
      {
         Catalogs = await DataService.GetAllCatalogs().ConfigureAwait( false );
      }

      /// <summary>Adds the <paramref name="items"/>, replacing the entities at their paths.</summary>
      internal void Store( IEnumerable<InspectionPlanBase> items )
      {
         foreach (var item in items)
         {
            if (_EntitiesByPath.Remove( item.Path, out var old ))
               _EntitiesByUuid.Remove( old.Uuid );
            _EntitiesByPath[item.Path] = _EntitiesByUuid[item.Uuid] = new ModelEntity( item );
         }
      }

      private sealed class ModelEntity( InspectionPlanBase item ) : IInspectionPlanEntity
      {
         public PathInformation Path => item.Path;

         public Guid Uuid => item.Uuid;

         public InspectionPlanEntity Type => item is InspectionPlanPart ? InspectionPlanEntity.Part : InspectionPlanEntity.Characteristic;

         public InspectionPlanBase ToInspectionPlanBase()
         {
            InspectionPlanBase copy = item is InspectionPlanPart ? new InspectionPlanPart() : new InspectionPlanCharacteristic();
            copy.Path = item.Path;
            copy.Uuid = item.Uuid;
            copy.Attributes = item.Attributes.ToArray();
            return copy;
         }

         public RawDataTargetEntity GetRawDataTargetEntity() => new( this.IsPart() ? RawDataEntity.Part : RawDataEntity.Characteristic, Uuid.ToString() );
      }
   }

   /// <summary>A model of parts and characteristics.</summary>
   public sealed class InspectionPlanModel : AbstractInspectionPlanModel
   {
      /// <summary>Initializes a new instance of the <see cref="InspectionPlanModel"/> class.</summary>
      public InspectionPlanModel( IQualityDatabaseFactory qualityDatabaseFactory ) : base( qualityDatabaseFactory, false )
      {
      }
   }

   /// <summary>A model of parts alone.</summary>
   public sealed class PartsOnlyInspectionPlanModel : AbstractInspectionPlanModel
   {
      /// <summary>Initializes a new instance of the <see cref="PartsOnlyInspectionPlanModel"/> class.</summary>
      public PartsOnlyInspectionPlanModel( IQualityDatabaseFactory qualityDatabaseFactory ) : base( qualityDatabaseFactory, true )
      {
      }
   }
}
