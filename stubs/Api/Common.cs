// Stand-in for the published API client library: the common client and data types.

namespace Zenlelio.WELVIREL.PiWeb.Api.Common.Client
{
   /// <summary>Supplies the credentials of a connection when the server asks for them.</summary>
   public interface ILoginRequestHandler
   {
   }
}

namespace Zenlelio.WELVIREL.PiWeb.Api.Common.Data
{
   /// <summary>The kinds of inspection plan entities.</summary>
   public enum InspectionPlanEntity
   {
      Part,
      Characteristic
   }

   /// <summary>The kinds of entities that raw data can be attached to.</summary>
   public enum RawDataEntity
   {
      Part,
      Characteristic,
      Measurement,
      MeasurementValue
   }
}
