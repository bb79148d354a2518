// Stand-in for the published API client library: inspection plan items.

using System;

namespace Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest
{
   /// <summary>A part or characteristic of the inspection plan.</summary>
   public abstract class InspectionPlanBase
   {
      /// <summary>The path of the entity.</summary>
      public PathInformation Path { get; set; } = PathInformation.Root;

      /// <summary>The uuid of the entity.</summary>
      public Guid Uuid { get; set; }

      /// <summary>The attributes of the entity.</summary>
      public Attribute[] Attributes { get; set; } = [];
   }

   /// <summary>A part of the inspection plan.</summary>
   public sealed class InspectionPlanPart : InspectionPlanBase
   {
   }

   /// <summary>A characteristic of the inspection plan.</summary>
   public sealed class InspectionPlanCharacteristic : InspectionPlanBase
   {
   }
}
