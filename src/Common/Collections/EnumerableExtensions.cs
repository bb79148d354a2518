using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Zenlelio.WELVIREL.PiWeb.Common.Collections
{
   /// <summary>Extension methods on sequences and collections.</summary>
   public static class EnumerableExtensions
   {
      /// <summary>
      /// Splits the sequence into batches that grow or shrink so that the caller's work on one batch takes
      /// about <paramref name="targetTime"/>.
      /// </summary>
      public static IEnumerable<T[]> Split<T>( this IEnumerable<T> source, TimeSpan targetTime )
      {
         var size = 1;
         var batch = new List<T>();
         foreach (var item in source)
         {
            batch.Add( item );
            if (batch.Count < size)
               continue;

            var watch = Stopwatch.StartNew();
            yield return batch.ToArray();
            batch.Clear();
            // A batch grows at most twice as large, so that one fast batch does not make the next one huge.
            var factor = targetTime.TotalMilliseconds / Math.Max( watch.Elapsed.TotalMilliseconds, 0.001 );
            size = (int) Math.Clamp( size * factor, 1, size * 2.0 );
         }

         if (batch.Count > 0)
            yield return batch.ToArray();
      }

      /// <summary>Splits the sequence into batches whose summed weight stays within <paramref name="maxWeight"/>, one item at least.</summary>
      public static IEnumerable<T[]> Split<T>( this IEnumerable<T> source, int maxWeight, Func<T, int> weightOf )
      {
         var batch = new List<T>();
         var weight = 0;
         foreach (var item in source)
         {
            var itemWeight = weightOf( item );
            if (batch.Count > 0 && weight + itemWeight > maxWeight)
            {
               yield return batch.ToArray();
               batch.Clear();
               weight = 0;
            }

            batch.Add( item );
            weight += itemWeight;
         }

         if (batch.Count > 0)
            yield return batch.ToArray();
      }

      /// <summary>The items that are not null.</summary>
      public static IEnumerable<T> FilterNull<T>( this IEnumerable<T?> source ) where T : class => source.Where( item => item is not null )!;

      /// <summary>The items after the first.</summary>
      public static IEnumerable<T> SkipFirst<T>( this IEnumerable<T> source ) => source.Skip( 1 );

      /// <summary>Calls <paramref name="action"/> for each item.</summary>
      public static void ForEach<T>( this IEnumerable<T> source, Action<T> action )
      {
         foreach (var item in source)
            action( item );
      }

      /// <summary>Whether the collection is null or empty.</summary>
      public static bool IsNullOrEmpty<T>( this ICollection<T>? collection ) => collection is null || collection.Count == 0;
   }
}
