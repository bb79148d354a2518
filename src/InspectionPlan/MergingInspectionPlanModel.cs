using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Common.ProgressNotification;

namespace Zenlelio.WELVIREL.PiWeb.InspectionPlan
{
   /// <summary>Merges an imported plan into the plan of a database.</summary>
   public sealed class MergingInspectionPlanModel
   {
      private readonly AbstractInspectionPlanModel _BaseModel;
      private readonly AbstractInspectionPlanModel _ImportedModel;

      /// <summary>Initializes a new instance of the <see cref="MergingInspectionPlanModel"/> class.</summary>
      /// <param name="baseModel">The model of the database that receives the changes.</param>
      /// <param name="importedModel">The model of the imported plan.</param>
      public MergingInspectionPlanModel( AbstractInspectionPlanModel baseModel, AbstractInspectionPlanModel importedModel )
      {
         _BaseModel = baseModel;
         _ImportedModel = importedModel;
      }

      /// <summary>Tells what the merge is doing.</summary>
      public INotifier Notifier { get; } = new Notifier();

      /// <summary>The imported entities whose path the base model lacks.</summary>
      public IEnumerable<IInspectionPlanEntity> GetItemsToAdd( EnumerationMode mode ) =>
         _ImportedModel.EnumerateDescendants( PathInformation.Root, mode ).Where( item => _BaseModel[item.Path] is null );

      /// <summary>The imported entities whose path the base model holds with other attributes.</summary>
      public IEnumerable<IInspectionPlanEntity> GetItemsToUpdate( EnumerationMode mode ) =>
         _ImportedModel.EnumerateDescendants( PathInformation.Root, mode ).Where( item => _BaseModel[item.Path] is { } existing && !HaveSameAttributes( existing, item ) );

      /// <summary>
      /// Creates the new entities and updates the changed ones in the database, below the <paramref name="paths"/>
      /// only where they are given; an existing entity keeps its uuid. The base model then holds the result.
      /// </summary>
      public void ApplyChangesToBaseModel( IEnumerable<PathInformation>? paths, CancelEventArgs? cancel, VersionInfo? versionInfo )
      {
         bool IsSelected( IInspectionPlanEntity item ) => paths is null || paths.Any( item.Path.IsAtOrBelow );

         var added = GetItemsToAdd( EnumerationMode.IncludeStartEntity ).Where( IsSelected ).Select( item => item.ToInspectionPlanBase() ).ToArray();
         var updated = GetItemsToUpdate( EnumerationMode.IncludeStartEntity ).Where( IsSelected ).Select( item =>
         {
            var copy = item.ToInspectionPlanBase();
            copy.Uuid = _BaseModel[item.Path]!.Uuid;
            return copy;
         } ).ToArray();
         if (cancel?.Cancel == true)
            return;

         using (Notifier.PushMessage( $"Creating {added.Length} and updating {updated.Length} parts and characteristics." ))
         {
            _BaseModel.DataService.CreateInspectionPlanEntities( added ).Wait();
            _BaseModel.DataService.UpdateInspectionPlanEntities( updated ).Wait();
         }

         _BaseModel.Store( added.Concat( updated ) );
      }

      private static bool HaveSameAttributes( IInspectionPlanEntity a, IInspectionPlanEntity b ) =>
         a.ToInspectionPlanBase().Attributes.Select( x => (x.Key, x.Value) ).ToHashSet().SetEquals( b.ToInspectionPlanBase().Attributes.Select( x => (x.Key, x.Value) ) );
   }
}
