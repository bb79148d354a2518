using System;
using System.Collections.Generic;

namespace Zenlelio.WELVIREL.PiWeb.DataService.Soap
{
   /// <summary>A measurement with its values as the archive stores it.</summary>
   public sealed class DataMeasurement
   {
      /// <summary>The uuid of the measurement.</summary>
      public Guid Uuid { get; set; }

      /// <summary>The uuid of the part.</summary>
      public Guid PartUuid { get; set; }

      /// <summary>The attributes of the measurement.</summary>
      public Attribute[] Attributes { get; set; } = [];

      /// <summary>The measured values.</summary>
      public DataCharacteristic[] Characteristics { get; set; } = [];
   }

   /// <summary>A measured value with the path of its characteristic.</summary>
   public sealed class DataCharacteristic
   {
      /// <summary>The uuid of the characteristic.</summary>
      public Guid Uuid { get; set; }

      /// <summary>The path of the characteristic.</summary>
      public PathElement[] Path { get; set; } = [];

      /// <summary>The attributes of the value; null where the value has none.</summary>
      public Attribute[]? Value { get; set; }
   }

   /// <summary>The measurements of one archive entry.</summary>
   public sealed class DataMeasurementList : List<DataMeasurement>
   {
      /// <summary>Initializes a new, empty instance of the <see cref="DataMeasurementList"/> class.</summary>
      public DataMeasurementList()
      {
      }

      /// <summary>Initializes a new instance of the <see cref="DataMeasurementList"/> class.</summary>
      public DataMeasurementList( IEnumerable<DataMeasurement> measurements ) : base( measurements )
      {
      }
   }
}
