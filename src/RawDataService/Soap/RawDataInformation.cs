using System;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Data;

namespace Zenlelio.WELVIREL.PiWeb.RawDataService.Soap
{
   /// <summary>The description of a raw data file as the archive stores it.</summary>
   public sealed class RawDataInformation
   {
      /// <summary>The kind of entity the file is attached to.</summary>
      public RawDataEntity TargetEntity { get; set; }

      /// <summary>The uuid of the entity the file is attached to.</summary>
      public string TargetUuid { get; set; } = "";

      /// <summary>The key that names the file within its target.</summary>
      public int Key { get; set; }

      /// <summary>The file name.</summary>
      public string FileName { get; set; } = "";

      /// <summary>The MD5 hash of the content.</summary>
      public Guid MD5 { get; set; }

      /// <summary>The size of the content in bytes.</summary>
      public int Size { get; set; }
   }
}
