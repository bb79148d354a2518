using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using DataService.Converters;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.Common.ProgressNotification;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;
using Zenlelio.WELVIREL.PiWeb.Serialization.Xml;

namespace Zenlelio.WELVIREL.PiWeb.QdbImage
{
   /// <summary>Reads the plan, the configuration and the catalogues of a .qdb archive.</summary>
   public static class QdbArchive
   {
      /// <summary>All plan entries of the archive as one collection; null where the archive holds none.</summary>
      public static InspectionPlanCollection? LoadInspectionPlans( string fileName, CancelEventArgs? cancel, INotifier? notifier )
      {
         using var archive = ZipFile.OpenRead( fileName );
         var entries = archive.Entries.Where( e => e.FullName.StartsWith( "Qdb/InspectionPlans/" ) ).ToList();
         if (entries.Count == 0)
            return null;

         var plan = new InspectionPlanCollection();
         foreach (var entry in entries)
         {
            if (cancel?.Cancel == true)
               break;

            foreach (var item in Read<DataService.Soap.InspectionPlanCollection>( entry ).Items)
               plan.Add( item.ToRest(), null );
            notifier?.SetProgress();
         }

         return plan;
      }

      /// <summary>The configuration of the archive; an empty one where it holds none.</summary>
      public static Configuration LoadConfiguration( string fileName ) => Load<DataService.Soap.Configuration>( fileName, "Qdb/Meta\\Configuration.xml" ).ToRest();

      /// <summary>The catalogues of the archive; none where it holds none.</summary>
      public static CatalogCollection LoadCatalogues( string fileName ) => new( Load<List<DataService.Soap.Catalog>>( fileName, "Qdb/Meta\\Catalogues.xml" ).Select( c => c.ToRest() ) );

      private static T Load<T>( string fileName, string entryName ) where T : new()
      {
         using var archive = ZipFile.OpenRead( fileName );
         var entry = archive.GetEntry( entryName );
         return entry is null ? new T() : Read<T>( entry );
      }

      private static T Read<T>( ZipArchiveEntry entry )
      {
         using var stream = entry.Open();
         using var reader = XmlReader.Create( stream, new XmlReaderSettings { CheckCharacters = false } );
         return SerializationHelper.GetObject<T>( reader, null );
      }
   }
}
