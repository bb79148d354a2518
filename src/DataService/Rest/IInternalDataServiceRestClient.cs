using System;
using System.Threading.Tasks;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;

namespace Zenlelio.WELVIREL.PiWeb.DataService.Rest
{
   /// <summary>The data service of a quality database.</summary>
   public interface IInternalDataServiceRestClient
   {
      /// <summary>The attribute configuration.</summary>
      Task<Configuration> GetConfiguration();

      /// <summary>All catalogues.</summary>
      Task<CatalogCollection> GetAllCatalogs();

      /// <summary>What the server tells of itself.</summary>
      Task<ServiceInformation> GetServiceInformation();

      /// <summary>The entity at the <paramref name="path"/> and all below it; parts alone where <paramref name="partsOnly"/> is set.</summary>
      Task<InspectionPlanBase[]> GetInspectionPlan( PathInformation path, bool partsOnly );

      /// <summary>Creates the parts and characteristics.</summary>
      Task CreateInspectionPlanEntities( InspectionPlanBase[] entities );

      /// <summary>Updates the parts and characteristics with the same uuids.</summary>
      Task UpdateInspectionPlanEntities( InspectionPlanBase[] entities );

      /// <summary>The measurements of the part at the <paramref name="path"/>, or those the filter names by uuid where it is null.</summary>
      Task<SimpleMeasurement[]> GetMeasurements( PathInformation? path, MeasurementFilterAttributes filter );

      /// <summary>The measurements with their values, chosen as by <see cref="GetMeasurements"/>.</summary>
      Task<DataMeasurement[]> GetMeasurementValues( PathInformation? path, MeasurementValueFilterAttributes filter );

      /// <summary>Creates the measurements with their values.</summary>
      Task CreateMeasurementValues( DataMeasurement[] measurements );

      /// <summary>Replaces the measurements with the same uuids.</summary>
      Task UpdateMeasurementValues( DataMeasurement[] measurements );

      /// <summary>Deletes the measurements.</summary>
      Task DeleteMeasurementsByUuid( Guid[] uuids );

      /// <summary>Adds the entries to the catalogue.</summary>
      Task CreateCatalogEntries( Guid catalogUuid, CatalogEntry[] entries );

      /// <summary>Updates the catalogues and those of their entries that they hold.</summary>
      Task UpdateCatalogs( Catalog[] catalogs );
   }

   /// <summary>Attribute keys of measurements.</summary>
   public enum MeasurementAttribute : ushort
   {
      Timestamp = DefaultAttribute.Time
   }
}
