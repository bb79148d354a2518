using System;
using System.Xml.Serialization;

namespace Zenlelio.WELVIREL.PiWeb.DataService.Soap
{
   /// <summary>An attribute definition as the archive stores it.</summary>
   [XmlInclude( typeof( AttributeDefinition ) ), XmlInclude( typeof( CatalogAttributeDefinition ) )]
   public abstract class AbstractAttributeDefinition
   {
      /// <summary>The attribute key.</summary>
      [XmlAttribute]
      public ushort Key { get; set; }
   }

   /// <summary>An attribute whose values are entered freely.</summary>
   public sealed class AttributeDefinition : AbstractAttributeDefinition
   {
   }

   /// <summary>An attribute whose values are the keys of a catalogue's entries.</summary>
   public sealed class CatalogAttributeDefinition : AbstractAttributeDefinition
   {
      /// <summary>The uuid of the catalogue.</summary>
      [XmlAttribute]
      public Guid Catalog { get; set; }
   }

   /// <summary>The attribute configuration as the archive stores it.</summary>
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
   }

   /// <summary>A catalogue as the archive stores it.</summary>
   public sealed class Catalog
   {
      /// <summary>The uuid of the catalogue.</summary>
      public Guid Uuid { get; set; }

      /// <summary>The name of the catalogue.</summary>
      public string Name { get; set; } = "";

      /// <summary>The attribute keys that the entries hold.</summary>
      public ushort[] ValidAttributes { get; set; } = [];

      /// <summary>The entries.</summary>
      public CatalogEntry[] CatalogEntries { get; set; } = [];
   }

   /// <summary>A catalogue entry as the archive stores it.</summary>
   public sealed class CatalogEntry
   {
      /// <summary>The key of the entry.</summary>
      [XmlAttribute]
      public short Key { get; set; }

      /// <summary>The attributes of the entry.</summary>
      public Attribute[] Attributes { get; set; } = [];
   }

   /// <summary>Several catalogues.</summary>
   public sealed class CatalogCollection
   {
      /// <summary>Initializes a new instance of the <see cref="CatalogCollection"/> class.</summary>
      public CatalogCollection( Catalog[] catalogs )
      {
         Catalogs = catalogs;
      }

      /// <summary>The catalogues.</summary>
      public Catalog[] Catalogs { get; }
   }

   /// <summary>The service information as the archive stores it.</summary>
   public sealed class ServiceInformation
   {
      /// <summary>The features the server supports.</summary>
      public string[] FeatureList { get; set; } = [];
   }
}
