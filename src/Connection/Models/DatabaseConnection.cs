using System;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Client;
using Zenlelio.WELVIREL.PiWeb.DataService.Rest;
using Zenlelio.WELVIREL.PiWeb.RawDataService.Rest;

namespace Zenlelio.WELVIREL.PiWeb.Connection.Models
{
   /// <summary>How a database is reached.</summary>
   public enum DatabaseConnectionType
   {
      Http,
      Local
   }

   /// <summary>The connection to a quality database.</summary>
   public sealed class DatabaseConnection
   {
      /// <summary>How the database is reached.</summary>
      public DatabaseConnectionType ConnectionType { get; set; }
   }

   /// <summary>An open quality database and its services.</summary>
   public interface IQualityDatabase : IDisposable
   {
      /// <summary>The data service.</summary>
      IInternalDataServiceRestClient DataServiceRest { get; }

      /// <summary>The raw data service.</summary>
      IInternalRawDataServiceRestClient RawDataServiceRest { get; }
   }

   /// <summary>Opens quality databases.</summary>
   public interface IQualityDatabaseFactory
   {
      /// <summary>Opens the database behind the <paramref name="connection"/>.</summary>
      IQualityDatabase CreateQualityDatabase( DatabaseConnection connection, ILoginRequestHandler loginRequestHandler );
   }
}
