using System.Threading.Tasks;
using Zenlelio.WELVIREL.PiWeb.Api.RawDataService.Rest;

namespace Zenlelio.WELVIREL.PiWeb.RawDataService.Rest
{
   /// <summary>The raw data service of a quality database.</summary>
   public interface IInternalRawDataServiceRestClient
   {
      /// <summary>The descriptions of the files of the <paramref name="targets"/>.</summary>
      Task<RawDataInformation[]> ListRawData( RawDataTargetEntity[] targets );

      /// <summary>The content of the file.</summary>
      Task<byte[]> GetRawData( RawDataInformation info );

      /// <summary>Stores a file under the target of the <paramref name="info"/>.</summary>
      Task CreateRawData( RawDataInformation info, byte[] data );
   }
}
