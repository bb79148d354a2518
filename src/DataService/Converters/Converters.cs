using System.Collections.Generic;
using System.Linq;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Data;
using Api = Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Soap = Zenlelio.WELVIREL.PiWeb.DataService.Soap;

namespace DataService.Converters
{
   /// <summary>Converts plan items, paths and attributes between the archive's contracts and the API types.</summary>
   public static class InspectionPlanExtension
   {
      /// <summary>The item as the archive stores it.</summary>
      public static Soap.InspectionPlanBase ToSoap( this Api.InspectionPlanBase item )
      {
         Soap.InspectionPlanBase result = item is Api.InspectionPlanPart ? new Soap.InspectionPlanPart() : new Soap.InspectionPlanCharacteristic();
         result.Uuid = item.Uuid;
         result.Path = item.Path.ToSoap();
         result.Attributes = item.Attributes.ToSoap();
         return result;
      }

      /// <summary>The item as the API holds it.</summary>
      public static Api.InspectionPlanBase ToRest( this Soap.InspectionPlanBase item )
      {
         Api.InspectionPlanBase result = item is Soap.InspectionPlanPart ? new Api.InspectionPlanPart() : new Api.InspectionPlanCharacteristic();
         result.Uuid = item.Uuid;
         result.Path = item.Path.ToRest();
         result.Attributes = item.Attributes.ToRest();
         return result;
      }

      internal static Soap.PathElement[] ToSoap( this Api.PathInformation path ) => path.Select( e => new Soap.PathElement { Type = e.Type, Value = e.Value } ).ToArray();

      internal static Api.PathInformation ToRest( this Soap.PathElement[] path ) => new( path.Select( e => new Api.PathElement( e.Type, e.Value ) ) );

      internal static Soap.Attribute[] ToSoap( this Api.Attribute[] attributes ) => attributes.Select( a => new Soap.Attribute { Key = a.Key, Value = a.Value } ).ToArray();

      internal static Api.Attribute[] ToRest( this Soap.Attribute[] attributes ) => attributes.Select( a => new Api.Attribute( a.Key, a.Value ) ).ToArray();
   }

   /// <summary>Converts measurements between the archive's contracts and the API types.</summary>
   public static class DataMeasurementExtension
   {
      /// <summary>The measurement as the archive stores it.</summary>
      public static Soap.DataMeasurement ToSoap( this Api.DataMeasurement measurement ) => new()
      {
         Uuid = measurement.Uuid,
         PartUuid = measurement.PartUuid,
         Attributes = measurement.Attributes.ToSoap(),
         Characteristics = measurement.Characteristics.Select( c => new Soap.DataCharacteristic { Uuid = c.Uuid, Path = c.Path.ToSoap(), Value = c.Value?.Attributes.ToSoap() } ).ToArray()
      };

      /// <summary>The measurement as the API holds it.</summary>
      public static Api.DataMeasurement ToRest( this Soap.DataMeasurement measurement ) => new()
      {
         Uuid = measurement.Uuid,
         PartUuid = measurement.PartUuid,
         Attributes = measurement.Attributes.ToRest(),
         Characteristics = measurement.Characteristics.Select( c => new Api.DataCharacteristic
         {
            Uuid = c.Uuid,
            Path = c.Path.ToRest(),
            Value = c.Value is null ? null : new Api.DataValue { Attributes = c.Value.ToRest() }
         } ).ToArray()
      };
   }

   /// <summary>Converts catalogues between the archive's contracts and the API types.</summary>
   public static class CatalogExtension
   {
      /// <summary>The catalogue as the archive stores it.</summary>
      public static Soap.Catalog ToSoap( this Api.Catalog catalog ) => new()
      {
         Uuid = catalog.Uuid,
         Name = catalog.Name,
         ValidAttributes = catalog.ValidAttributes.ToArray(),
         CatalogEntries = catalog.CatalogEntries.Select( e => new Soap.CatalogEntry { Key = e.Key, Attributes = e.Attributes.ToSoap() } ).ToArray()
      };

      /// <summary>The catalogue as the API holds it.</summary>
      public static Api.Catalog ToRest( this Soap.Catalog catalog ) => new()
      {
         Uuid = catalog.Uuid,
         Name = catalog.Name,
         ValidAttributes = catalog.ValidAttributes.ToArray(),
         CatalogEntries = catalog.CatalogEntries.Select( e => new Api.CatalogEntry { Key = e.Key, Attributes = e.Attributes.ToRest() } ).ToArray()
      };

      /// <summary>The catalogues as the API holds them.</summary>
      public static Api.Catalog[] ToRest( Soap.Catalog[] catalogs ) => catalogs.Select( ToRest ).ToArray();
   }

   /// <summary>Converts catalogue collections between the archive's contracts and the API types.</summary>
   public static class CatalogCollectionExtension
   {
      /// <summary>The catalogues as the archive stores them.</summary>
      public static IEnumerable<Soap.Catalog> ToSoap( this Api.CatalogCollection catalogs ) => catalogs.Select( CatalogExtension.ToSoap );

      /// <summary>The catalogues as the API holds them.</summary>
      public static Api.CatalogCollection ToRest( this Soap.CatalogCollection catalogs ) => new( CatalogExtension.ToRest( catalogs.Catalogs ) );
   }

   /// <summary>Converts the configuration and the service information between the archive's contracts and the API types.</summary>
   public static class ConfigurationExtension
   {
      /// <summary>The configuration as the archive stores it.</summary>
      public static Soap.Configuration ToSoap( this Api.Configuration configuration ) => new()
      {
         PartAttributes = ToSoap( configuration.PartAttributes ),
         CharacteristicAttributes = ToSoap( configuration.CharacteristicAttributes ),
         MeasurementAttributes = ToSoap( configuration.MeasurementAttributes ),
         ValueAttributes = ToSoap( configuration.ValueAttributes ),
         CatalogAttributes = ToSoap( configuration.CatalogAttributes )
      };

      /// <summary>The configuration as the API holds it.</summary>
      public static Api.Configuration ToRest( this Soap.Configuration configuration ) => new()
      {
         PartAttributes = ToRest( configuration.PartAttributes ),
         CharacteristicAttributes = ToRest( configuration.CharacteristicAttributes ),
         MeasurementAttributes = ToRest( configuration.MeasurementAttributes ),
         ValueAttributes = ToRest( configuration.ValueAttributes ),
         CatalogAttributes = ToRest( configuration.CatalogAttributes )
      };

      /// <summary>The service information as the archive stores it.</summary>
      public static Soap.ServiceInformation ToSoap( this Api.ServiceInformation information ) => new() { FeatureList = information.FeatureList.ToArray() };

      private static Soap.AbstractAttributeDefinition[] ToSoap( Api.AbstractAttributeDefinition[] definitions ) =>
         definitions.Select( d => d is Api.CatalogAttributeDefinition c
            ? new Soap.CatalogAttributeDefinition { Key = c.Key, Catalog = c.Catalog }
            : (Soap.AbstractAttributeDefinition) new Soap.AttributeDefinition { Key = d.Key } ).ToArray();

      private static Api.AbstractAttributeDefinition[] ToRest( Soap.AbstractAttributeDefinition[] definitions ) =>
         definitions.Select( d => d is Soap.CatalogAttributeDefinition c
            ? new Api.CatalogAttributeDefinition { Key = c.Key, Catalog = c.Catalog }
            : (Api.AbstractAttributeDefinition) new Api.AttributeDefinition { Key = d.Key } ).ToArray();
   }
}
