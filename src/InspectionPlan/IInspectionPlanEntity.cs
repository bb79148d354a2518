using System;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Data;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Api.RawDataService.Rest;

namespace Zenlelio.WELVIREL.PiWeb.InspectionPlan
{
   /// <summary>A part or characteristic held by an inspection plan model.</summary>
   public interface IInspectionPlanEntity
   {
      /// <summary>The path of the entity.</summary>
      PathInformation Path { get; }

      /// <summary>The uuid of the entity.</summary>
      Guid Uuid { get; }

      /// <summary>Whether the entity is a part or a characteristic.</summary>
      InspectionPlanEntity Type { get; }

      /// <summary>A copy of the entity that the caller may change without changing the model.</summary>
      InspectionPlanBase ToInspectionPlanBase();

      /// <summary>The target that raw data of the entity is attached to.</summary>
      RawDataTargetEntity GetRawDataTargetEntity();
   }

   /// <summary>Extension methods on inspection plan entities.</summary>
   public static class InspectionPlanEntityExtensions
   {
      /// <summary>Whether the entity is a part.</summary>
      public static bool IsPart( this IInspectionPlanEntity entity ) => entity.Type == InspectionPlanEntity.Part;

      /// <summary>Whether the entity is a characteristic.</summary>
      public static bool IsCharacteristic( this IInspectionPlanEntity entity ) => entity.Type == InspectionPlanEntity.Characteristic;
   }

   /// <summary>Which entities an enumeration below a start path returns.</summary>
   public enum EnumerationMode
   {
      /// <summary>The descendants of the start.</summary>
      Default,

      /// <summary>The start and its descendants.</summary>
      IncludeStartEntity,

      /// <summary>What belongs to the start part itself: neither child parts nor what lies below them.</summary>
      IncludeOnlyPartsDirectory
   }

   /// <summary>Describes the version a change of the plan is stored under.</summary>
   public sealed class VersionInfo
   {
   }
}
