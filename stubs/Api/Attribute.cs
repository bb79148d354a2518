// Stand-in for the published API client library: attributes.

using System;
using System.Globalization;
using System.Xml;

namespace Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest
{
   /// <summary>A value stored under an attribute key.</summary>
   public sealed class Attribute
   {
      /// <summary>Initializes a new instance of the <see cref="Attribute"/> class.</summary>
      public Attribute( ushort key, string value )
      {
         Key = key;
         Value = value;
      }

      /// <summary>The attribute key.</summary>
      public ushort Key { get; }

      /// <summary>The value as text.</summary>
      public string Value { get; }

      /// <summary>The value parsed to <paramref name="type"/>, dates in XML round-trip form; null where it does not parse.</summary>
      public object? GetRawValue( Type type )
      {
         try
         {
            return type == typeof( DateTime )
               ? XmlConvert.ToDateTime( Value, XmlDateTimeSerializationMode.RoundtripKind )
               : Convert.ChangeType( Value, type, CultureInfo.InvariantCulture );
         }
         catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
         {
            return null;
         }
      }
   }

   /// <summary>Attribute keys that every configuration knows.</summary>
   public static class DefaultAttribute
   {
      /// <summary>The time of a measurement.</summary>
      public const ushort Time = 4;
   }
}
