// Stand-in for the published API client library: raw data descriptions.

using System;
using System.Collections.Generic;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Data;

namespace Zenlelio.WELVIREL.PiWeb.Api.RawDataService.Rest
{
   /// <summary>The entity that raw data is attached to.</summary>
   public sealed class RawDataTargetEntity
   {
      /// <summary>Initializes a new instance of the <see cref="RawDataTargetEntity"/> class.</summary>
      public RawDataTargetEntity()
      {
      }

      /// <summary>Initializes a new instance of the <see cref="RawDataTargetEntity"/> class.</summary>
      public RawDataTargetEntity( RawDataEntity entity, string uuid )
      {
         Entity = entity;
         Uuid = uuid;
      }

      /// <summary>The kind of entity.</summary>
      public RawDataEntity Entity { get; set; }

      /// <summary>The uuid of the entity; for a measured value "measurement|characteristic".</summary>
      public string Uuid { get; set; } = "";

      /// <summary>The target of the measurement with the <paramref name="uuid"/>.</summary>
      public static RawDataTargetEntity CreateForMeasurement( Guid uuid ) => new( RawDataEntity.Measurement, uuid.ToString() );
   }

   /// <summary>Compares targets by entity kind and uuid.</summary>
   public sealed class RawDataTargetEntityComparer : IEqualityComparer<RawDataTargetEntity>
   {
      /// <summary>The comparer.</summary>
      public static RawDataTargetEntityComparer Default { get; } = new();

      /// <inheritdoc />
      public bool Equals( RawDataTargetEntity? x, RawDataTargetEntity? y ) => x?.Entity == y?.Entity && x?.Uuid == y?.Uuid;

      /// <inheritdoc />
      public int GetHashCode( RawDataTargetEntity obj ) => HashCode.Combine( obj.Entity, obj.Uuid );
   }

   /// <summary>The description of a raw data file.</summary>
   public class RawDataInformation
   {
      /// <summary>The entity the file is attached to.</summary>
      public RawDataTargetEntity Target { get; set; } = new();

      /// <summary>The key that names the file within its target.</summary>
      public int Key { get; set; }

      /// <summary>The file name.</summary>
      public string FileName { get; set; } = "";

      /// <summary>The MD5 hash of the content.</summary>
      public Guid MD5 { get; set; }

      /// <summary>The size of the content in bytes.</summary>
      public int Size { get; set; }
   }

   /// <summary>A raw data file with its content.</summary>
   public sealed class RawData : RawDataInformation
   {
      /// <summary>The content.</summary>
      public byte[] Data { get; set; } = [];
   }

   /// <summary>Builds raw data target uuids.</summary>
   public static class RawDataHelper
   {
      /// <summary>The uuid of the value of <paramref name="characteristic"/> in <paramref name="measurement"/>.</summary>
      public static string CreateRawDataEntityValueUuid( Guid measurement, Guid characteristic ) => measurement + "|" + characteristic;
   }
}
