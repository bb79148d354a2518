using Zenlelio.WELVIREL.PiWeb.Api.RawDataService.Rest;
using Soap = Zenlelio.WELVIREL.PiWeb.RawDataService.Soap;

namespace RawDataService.Converters
{
   /// <summary>Converts raw data descriptions between the archive's contract and the API type.</summary>
   public static class RawDataInformationExtensions
   {
      /// <summary>The description as the archive stores it.</summary>
      public static Soap.RawDataInformation ToSoap( RawDataInformation information ) => new()
      {
         TargetEntity = information.Target.Entity,
         TargetUuid = information.Target.Uuid,
         Key = information.Key,
         FileName = information.FileName,
         MD5 = information.MD5,
         Size = information.Size
      };

      /// <summary>The description as the API holds it.</summary>
      public static RawDataInformation ToRest( this Soap.RawDataInformation information ) => new()
      {
         Target = new RawDataTargetEntity( information.TargetEntity, information.TargetUuid ),
         Key = information.Key,
         FileName = information.FileName,
         MD5 = information.MD5,
         Size = information.Size
      };
   }
}
