using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Zenlelio.WELVIREL.PiWeb.Common.Collections
{
   /// <summary>A set that cannot be changed after it is built.</summary>
   public sealed class ReadOnlyHashSet<T>
   {
      private readonly HashSet<T> _Items;

      /// <summary>Initializes a new instance of the <see cref="ReadOnlyHashSet{T}"/> class.</summary>
      public ReadOnlyHashSet( IEnumerable<T> items )
      {
         _Items = new HashSet<T>( items );
      }

      /// <summary>Whether the set holds the <paramref name="item"/>.</summary>
      public bool Contains( T item ) => _Items.Contains( item );
   }

   /// <summary>A list that cannot be changed after it is built.</summary>
   public sealed class ReadOnlyList<T> : ReadOnlyCollection<T>
   {
      /// <summary>Initializes a new instance of the <see cref="ReadOnlyList{T}"/> class.</summary>
      public ReadOnlyList( IEnumerable<T> items ) : base( items.ToList() )
      {
      }
   }

   /// <summary>A dictionary that holds several values per key, in the order they were added.</summary>
   public sealed class MultiDictionary<TKey, TValue> where TKey : notnull
   {
      private readonly Dictionary<TKey, List<TValue>> _Values;

      /// <summary>Initializes a new instance of the <see cref="MultiDictionary{TKey, TValue}"/> class.</summary>
      public MultiDictionary( IEqualityComparer<TKey> comparer )
      {
         _Values = new Dictionary<TKey, List<TValue>>( comparer );
      }

      /// <summary>Each key once, with its values in the order they were added.</summary>
      public IEnumerable<KeyValuePair<TKey, IReadOnlyList<TValue>>> KeyValues => _Values.Select( p => new KeyValuePair<TKey, IReadOnlyList<TValue>>( p.Key, p.Value ) );

      /// <summary>Adds the <paramref name="value"/> under the <paramref name="key"/>.</summary>
      public void Add( TKey key, TValue value )
      {
         if (!_Values.TryGetValue( key, out var values ))
            _Values.Add( key, values = [] );
         values.Add( value );
      }
   }
}
