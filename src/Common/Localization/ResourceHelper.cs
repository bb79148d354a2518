using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Resources;

namespace Zenlelio.WELVIREL.PiWeb.Common.Localization
{
   /// <summary>Reads the texts of a type's resource file.</summary>
   public static class ResourceHelper
   {
      private static readonly ConcurrentDictionary<Type, ResourceManager> Managers = new();

      /// <summary>The text with the <paramref name="key"/> in the resources of <paramref name="type"/>.</summary>
      public static string Get( Type type, string key ) => Managers.GetOrAdd( type, t => new ResourceManager( t ) ).GetString( key, CultureInfo.CurrentUICulture ) ?? key;

      /// <summary>The text with the <paramref name="key"/>, its placeholders filled with <paramref name="args"/>.</summary>
      public static string Format( Type type, string key, params object?[] args ) => string.Format( CultureInfo.CurrentCulture, Get( type, key ), args );

      /// <summary>The text with the <paramref name="key"/> in the resources of <typeparamref name="T"/>, its placeholders filled.</summary>
      public static string Format<T>( string key, params object?[] args ) => Format( typeof( T ), key, args );
   }
}
