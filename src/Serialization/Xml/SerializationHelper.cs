using System;
using System.Collections.Concurrent;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Zenlelio.WELVIREL.PiWeb.Serialization.Xml
{
   /// <summary>Writes and reads objects as XML.</summary>
   public static class SerializationHelper
   {
      // A serializer built with a default namespace is not cached by the framework, so it is kept here.
      private static readonly ConcurrentDictionary<(Type, string?), XmlSerializer> Serializers = new();

      /// <summary>Writes <paramref name="obj"/> as XML to the <paramref name="stream"/>.</summary>
      public static void WriteXML( Stream stream, object obj, string? defaultNamespace = null )
      {
         using var writer = XmlWriter.Create( stream, new XmlWriterSettings { CheckCharacters = false, Indent = true } );
         GetSerializer( obj.GetType(), defaultNamespace ).Serialize( writer, obj );
      }

      /// <summary>Reads an object of type <typeparamref name="T"/> from the <paramref name="reader"/>.</summary>
      public static T GetObject<T>( XmlReader reader, string? defaultNamespace ) => (T) GetSerializer( typeof( T ), defaultNamespace ).Deserialize( reader )!;

      /// <summary>A deep copy of <paramref name="obj"/>, made by writing and reading it as XML.</summary>
      public static T XmlClone<T>( T obj ) where T : notnull
      {
         using var stream = new MemoryStream();
         WriteXML( stream, obj );
         stream.Position = 0;
         using var reader = XmlReader.Create( stream, new XmlReaderSettings { CheckCharacters = false } );
         return GetObject<T>( reader, null );
      }

      private static XmlSerializer GetSerializer( Type type, string? defaultNamespace ) => Serializers.GetOrAdd( (type, defaultNamespace), key => new XmlSerializer( key.Item1, key.Item2 ) );
   }
}
