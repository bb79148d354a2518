using System.IO;
using System.IO.Compression;

namespace Zenlelio.WELVIREL.PiWeb.Common.IO.Compression
{
   /// <summary>Helpers for zip archives.</summary>
   public static class ZipHelper
   {
      /// <summary>The content of the <paramref name="entry"/>.</summary>
      public static byte[] ToArray( ZipArchiveEntry entry )
      {
         using var stream = entry.Open();
         using var memory = new MemoryStream();
         stream.CopyTo( memory );
         return memory.ToArray();
      }
   }
}
