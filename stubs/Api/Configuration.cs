// Stand-in for the published API client library: the attribute configuration.

using System;
using System.Linq;

namespace Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest
{
   /// <summary>The definition of an attribute key.</summary>
   public abstract class AbstractAttributeDefinition
   {
      /// <summary>The attribute key.</summary>
      public ushort Key { get; set; }
   }

   /// <summary>An attribute whose values are entered freely.</summary>
   public sealed class AttributeDefinition : AbstractAttributeDefinition
   {
   }

   /// <summary>An attribute whose values are the keys of a catalogue's entries.</summary>
   public sealed class CatalogAttributeDefinition : AbstractAttributeDefinition
   {
      /// <summary>The uuid of the catalogue the values come from.</summary>
      public Guid Catalog { get; set; }
   }

   /// <summary>The attribute definitions of a database, by entity.</summary>
   public sealed class Configuration
   {
      /// <summary>The attributes of parts.</summary>
      public AbstractAttributeDefinition[] PartAttributes { get; set; } = [];

      /// <summary>The attributes of characteristics.</summary>
      public AbstractAttributeDefinition[] CharacteristicAttributes { get; set; } = [];

      /// <summary>The attributes of measurements.</summary>
      public AbstractAttributeDefinition[] MeasurementAttributes { get; set; } = [];

      /// <summary>The attributes of measured values.</summary>
      public AbstractAttributeDefinition[] ValueAttributes { get; set; } = [];

      /// <summary>The attributes of catalogue entries.</summary>
      public AbstractAttributeDefinition[] CatalogAttributes { get; set; } = [];

      /// <summary>The definition of the <paramref name="key"/>; null where none exists.</summary>
      public AbstractAttributeDefinition? GetDefinition( ushort key ) =>
         PartAttributes.Concat( CharacteristicAttributes ).Concat( MeasurementAttributes ).Concat( ValueAttributes ).Concat( CatalogAttributes ).FirstOrDefault( d => d.Key == key );

      /// <summary>Whether the <paramref name="key"/> is defined as a measurement attribute.</summary>
      public bool IsMeasurementKey( ushort key ) => MeasurementAttributes.Any( d => d.Key == key );
   }
}
