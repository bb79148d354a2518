namespace Zenlelio.WELVIREL.PiWeb.Common.Util
{
   /// <summary>Extension methods on strings.</summary>
   public static class StringExtensions
   {
      /// <summary>Whether the text is null or empty.</summary>
      public static bool IsNullOrEmpty( this string? text ) => string.IsNullOrEmpty( text );
   }
}
