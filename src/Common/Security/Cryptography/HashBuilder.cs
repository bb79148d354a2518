using System;
using System.Security.Cryptography;

namespace Zenlelio.WELVIREL.PiWeb.Common.Security.Cryptography
{
   /// <summary>Computes hashes of content.</summary>
   public static class HashBuilder
   {
      /// <summary>The MD5 hash of the <paramref name="data"/>, as a Guid.</summary>
      public static Guid ComputeHash( byte[] data ) => new( MD5.HashData( data ) );
   }
}
