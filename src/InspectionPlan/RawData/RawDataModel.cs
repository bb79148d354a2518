using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zenlelio.WELVIREL.PiWeb.Api.RawDataService.Rest;
using Zenlelio.WELVIREL.PiWeb.RawDataService.Rest;

namespace Zenlelio.WELVIREL.PiWeb.InspectionPlan.RawData
{
   /// <summary>Reads the raw data files of a database.</summary>
   public sealed class RawDataModel
   {
      private readonly IInternalRawDataServiceRestClient _RawDataService;

      /// <summary>Initializes a new instance of the <see cref="RawDataModel"/> class.</summary>
      public RawDataModel( IInternalRawDataServiceRestClient rawDataService )
      {
         _RawDataService = rawDataService;
      }

      /// <summary>The descriptions of the files of the <paramref name="targets"/>; null where the server fails and <paramref name="ignoreErrors"/> is set.</summary>
      public async Task<RawDataInformation[]?> GetRawDataInfoAsync( IEnumerable<RawDataTargetEntity> targets, bool ignoreErrors, CancellationToken cancellationToken )
      {
         cancellationToken.ThrowIfCancellationRequested();
         try
         {
            return await _RawDataService.ListRawData( targets.ToArray() ).ConfigureAwait( false );
         }
         catch (Exception) when (ignoreErrors)
         {
            return null;
         }
      }

      /// <summary>The files that the <paramref name="infos"/> describe, with their content.</summary>
      public async Task<Api.RawDataService.Rest.RawData[]> GetRawDataAsync( IEnumerable<RawDataInformation> infos, CancellationToken cancellationToken )
      {
         var result = new List<Api.RawDataService.Rest.RawData>();
         foreach (var info in infos)
         {
            cancellationToken.ThrowIfCancellationRequested();
            result.Add( new Api.RawDataService.Rest.RawData
            {
               Target = info.Target,
               Key = info.Key,
               FileName = info.FileName,
               MD5 = info.MD5,
               Size = info.Size,
               Data = await _RawDataService.GetRawData( info ).ConfigureAwait( false )
            } );
         }

         return result.ToArray();
      }
   }
}
