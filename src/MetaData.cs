namespace Zenlelio.WELVIREL.PiWeb.QdbImage
{
   /// <summary>What an archive tells of itself.</summary>
   public sealed class MetaData
   {
      /// <summary>The version of the archive format; "1.0" where the archive holds none.</summary>
      public string Version { get; set; } = "1.0";

      /// <summary>The number of parts in the archive.</summary>
      public int PartCount { get; set; }
   }

   /// <summary>How an import treats attributes that an existing measurement already holds.</summary>
   public enum OverwriteExistingValues
   {
      /// <summary>Existing values are kept.</summary>
      KeepExisting,

      /// <summary>Existing values are overwritten.</summary>
      Override,

      /// <summary>Existing values are overwritten where the existing measurement is older.</summary>
      OverrideWithRecentValue
   }
}
