using System.Collections.Generic;
using System.Linq;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;

namespace DataService.Rest
{
   /// <summary>Measurements to insert or to update in one request.</summary>
   public sealed class DataChanges
   {
      private DataChanges()
      {
      }

      /// <summary>The measurements to insert; null for none.</summary>
      public DataMeasurement[]? Insert { get; private init; }

      /// <summary>The measurements to update; null for none.</summary>
      public DataMeasurement[]? Update { get; private init; }

      /// <summary>Changes that insert the <paramref name="measurements"/>.</summary>
      public static DataChanges CreateInsert( IEnumerable<DataMeasurement> measurements ) => new() { Insert = measurements.ToArray() };

      /// <summary>Changes that update the <paramref name="measurements"/>.</summary>
      public static DataChanges CreateUpdate( IEnumerable<DataMeasurement> measurements ) => new() { Update = measurements.ToArray() };
   }
}
