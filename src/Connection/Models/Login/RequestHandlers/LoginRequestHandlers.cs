using Zenlelio.WELVIREL.PiWeb.Api.Common.Client;

namespace Zenlelio.WELVIREL.PiWeb.Connection.Models.Login.RequestHandlers
{
   /// <summary>A login request handler that supplies no credentials.</summary>
   public sealed class EmptyLoginRequestHandler : ILoginRequestHandler
   {
      private EmptyLoginRequestHandler()
      {
      }

      /// <summary>The handler.</summary>
      public static EmptyLoginRequestHandler Instance { get; } = new();
   }

   /// <summary>Creates login request handlers.</summary>
   public static class LoginRequestHandlerFactory
   {
      /// <summary>A handler for use without a user interface: it supplies no credentials.</summary>
      public static ILoginRequestHandler CreateWithoutContext() => EmptyLoginRequestHandler.Instance;
   }
}
