using System.Collections;
using System.Collections.Generic;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;

namespace Zenlelio.WELVIREL.PiWeb.InspectionPlan
{
   /// <summary>Plan items by path.</summary>
   public sealed class InspectionPlanCollection : IEnumerable<InspectionPlanBase>
   {
      private readonly Dictionary<PathInformation, InspectionPlanBase> _Items = [];

      /// <summary>Initializes a new, empty instance of the <see cref="InspectionPlanCollection"/> class.</summary>
      public InspectionPlanCollection()
      {
      }

      /// <summary>Initializes a new instance of the <see cref="InspectionPlanCollection"/> class.</summary>
      public InspectionPlanCollection( IEnumerable<InspectionPlanBase> items )
      {
         foreach (var item in items)
            Add( item, null );
      }

      /// <summary>The paths of the items.</summary>
      public IEnumerable<PathInformation> Paths => _Items.Keys;

      /// <summary>Adds the <paramref name="item"/>, replacing an item with the same path.</summary>
      public void Add( InspectionPlanBase item, VersionInfo? versionInfo ) => _Items[item.Path] = item;

      /// <summary>Whether an item has the <paramref name="path"/>.</summary>
      public bool Contains( PathInformation path ) => _Items.ContainsKey( path );

      /// <inheritdoc />
      public IEnumerator<InspectionPlanBase> GetEnumerator() => _Items.Values.GetEnumerator();

      IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
   }
}
