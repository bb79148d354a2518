// Stand-in for the published API client library: catalogues and service information.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest
{
   /// <summary>A list of entries that catalogue attributes refer to by key.</summary>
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

      /// <summary>The entry with the <paramref name="key"/>; null where none exists.</summary>
      public CatalogEntry? this[ short key ] => CatalogEntries.FirstOrDefault( e => e.Key == key );
   }

   /// <summary>An entry of a catalogue.</summary>
   public sealed class CatalogEntry
   {
      /// <summary>The key that attribute values refer to.</summary>
      public short Key { get; set; }

      /// <summary>The attributes of the entry.</summary>
      public Attribute[] Attributes { get; set; } = [];

      /// <inheritdoc />
      public override string ToString() => string.Join( " ", Attributes.Select( a => a.Value ) );
   }

   /// <summary>The catalogues of a database.</summary>
   public sealed class CatalogCollection : IEnumerable<Catalog>
   {
      private readonly List<Catalog> _Catalogs;

      /// <summary>Initializes a new, empty instance of the <see cref="CatalogCollection"/> class.</summary>
      public CatalogCollection() : this( [] )
      {
      }

      /// <summary>Initializes a new instance of the <see cref="CatalogCollection"/> class.</summary>
      public CatalogCollection( IEnumerable<Catalog> catalogs )
      {
         _Catalogs = catalogs.ToList();
      }

      /// <inheritdoc />
      public IEnumerator<Catalog> GetEnumerator() => _Catalogs.GetEnumerator();

      IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
   }

   /// <summary>What the server tells of itself.</summary>
   public sealed class ServiceInformation
   {
      /// <summary>The features the server supports.</summary>
      public string[] FeatureList { get; set; } = [];
   }
}
