using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Common.Collections;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;
using Attribute = Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest.Attribute;

namespace DataService.Tools
{
   /// <summary>Maps catalogue values of one database onto the catalogues of another.</summary>
   public static class CatalogMerger
   {
      /// <summary>
      /// Rewrites the catalogue values of the plan items to the keys of the target entries with the same attribute
      /// values, adding entries to the target catalogues where none matches.
      /// </summary>
      public static void MergeAndReplace( Configuration targetConfiguration, CatalogCollection targetCatalogues, Configuration sourceConfiguration, CatalogCollection sourceCatalogues, InspectionPlanCollection plan )
      {
         var replace = CreateReplacer( targetConfiguration, targetCatalogues, sourceConfiguration, sourceCatalogues );
         foreach (var item in plan)
            item.Attributes = replace( item.Attributes );
      }

      /// <summary>
      /// Rewrites the catalogue values of the measurements and their values to the keys of the target entries with
      /// the same attribute values, adding entries to the target catalogues where none matches.
      /// </summary>
      public static void MergeAndReplace( Configuration targetConfiguration, CatalogCollection targetCatalogues, Configuration sourceConfiguration, CatalogCollection sourceCatalogues, IEnumerable<DataMeasurement> measurements )
      {
         var replace = CreateReplacer( targetConfiguration, targetCatalogues, sourceConfiguration, sourceCatalogues );
         foreach (var measurement in measurements)
         {
            measurement.Attributes = replace( measurement.Attributes );
            foreach (var value in measurement.Characteristics.Select( c => c.Value ).FilterNull())
               value.Attributes = replace( value.Attributes );
         }
      }

      private static Func<Attribute[], Attribute[]> CreateReplacer( Configuration targetConfiguration, CatalogCollection targetCatalogues, Configuration sourceConfiguration, CatalogCollection sourceCatalogues )
      {
         var mappings = new Dictionary<ushort, Dictionary<string, string>?>();
         return attributes => attributes.Select( attribute =>
         {
            if (!mappings.TryGetValue( attribute.Key, out var mapping ))
               mappings[attribute.Key] = mapping = CreateMapping( attribute.Key, targetConfiguration, targetCatalogues, sourceConfiguration, sourceCatalogues );
            return mapping is not null && mapping.TryGetValue( attribute.Value, out var value ) ? new Attribute( attribute.Key, value ) : attribute;
         } ).ToArray();
      }

      /// <summary>Source entry keys to target entry keys, as text; null where the key is no catalogue attribute in both.</summary>
      private static Dictionary<string, string>? CreateMapping( ushort key, Configuration targetConfiguration, CatalogCollection targetCatalogues, Configuration sourceConfiguration, CatalogCollection sourceCatalogues )
      {
         if (sourceConfiguration.GetDefinition( key ) is not CatalogAttributeDefinition sourceDefinition
             || targetConfiguration.GetDefinition( key ) is not CatalogAttributeDefinition targetDefinition)
            return null;

         var sourceCatalog = sourceCatalogues.FirstOrDefault( c => c.Uuid == sourceDefinition.Catalog );
         var targetCatalog = targetCatalogues.FirstOrDefault( c => c.Uuid == targetDefinition.Catalog );
         if (sourceCatalog is null || targetCatalog is null)
            return null;

         var mapping = new Dictionary<string, string>();
         foreach (var entry in sourceCatalog.CatalogEntries)
         {
            var match = targetCatalog.CatalogEntries.FirstOrDefault( e => e.ToString() == entry.ToString() );
            if (match is null)
            {
               match = new CatalogEntry { Key = (short) ( targetCatalog.CatalogEntries.Select( e => (int) e.Key ).DefaultIfEmpty( 0 ).Max() + 1 ), Attributes = entry.Attributes };
               targetCatalog.CatalogEntries = [.. targetCatalog.CatalogEntries, match];
            }

            mapping[entry.Key.ToString()] = match.Key.ToString();
         }

         return mapping;
      }
   }
}
