// Stand-in for the published API client library: measurements and their values.

using System;
using System.Linq;
using System.Xml;

namespace Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest
{
   /// <summary>A measurement with its attributes.</summary>
   public class SimpleMeasurement
   {
      /// <summary>The uuid of the measurement.</summary>
      public Guid Uuid { get; set; }

      /// <summary>The uuid of the part the measurement belongs to.</summary>
      public Guid PartUuid { get; set; }

      /// <summary>The attributes of the measurement.</summary>
      public Attribute[] Attributes { get; set; } = [];

      /// <summary>The time attribute; null where the measurement has none.</summary>
      public DateTime? Time
      {
         get => Attributes.FirstOrDefault( a => a.Key == DefaultAttribute.Time )?.GetRawValue( typeof( DateTime ) ) as DateTime?;
         set
         {
            var others = Attributes.Where( a => a.Key != DefaultAttribute.Time );
            Attributes = value.HasValue
               ? others.Append( new Attribute( DefaultAttribute.Time, XmlConvert.ToString( value.Value, XmlDateTimeSerializationMode.RoundtripKind ) ) ).ToArray()
               : others.ToArray();
         }
      }

      /// <summary>The time, or the smallest date where the measurement has none.</summary>
      public DateTime TimeOrMinDate => Time ?? DateTime.MinValue;

      /// <summary>The value of the attribute with the <paramref name="key"/>; null where it is absent.</summary>
      public string? GetAttributeValue( ushort key ) => Attributes.FirstOrDefault( a => a.Key == key )?.Value;
   }

   /// <summary>A measurement with its measured values.</summary>
   public class DataMeasurement : SimpleMeasurement
   {
      /// <summary>The measured values, one per characteristic.</summary>
      public DataCharacteristic[] Characteristics { get; set; } = [];
   }

   /// <summary>The value of one characteristic in a measurement.</summary>
   public sealed class DataCharacteristic
   {
      /// <summary>The uuid of the characteristic.</summary>
      public Guid Uuid { get; set; }

      /// <summary>The path of the characteristic.</summary>
      public PathInformation Path { get; set; } = PathInformation.Root;

      /// <summary>The measured value.</summary>
      public DataValue? Value { get; set; }
   }

   /// <summary>A measured value with its attributes.</summary>
   public sealed class DataValue
   {
      /// <summary>The attributes of the value.</summary>
      public Attribute[] Attributes { get; set; } = [];
   }
}
