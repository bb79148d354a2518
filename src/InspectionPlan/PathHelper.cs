using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Data;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;

namespace Zenlelio.WELVIREL.PiWeb.InspectionPlan
{
   /// <summary>Helpers for inspection plan paths.</summary>
   public static class PathHelper
   {
      /// <summary>The part path of a slash-separated text, in which a backslash escapes the next character.</summary>
      public static PathInformation String2PartPathInformation( string text )
      {
         var elements = new List<PathElement>();
         var name = new StringBuilder();
         for (var i = 0; i < text.Length; i++)
         {
            if (text[i] == '\\' && i + 1 < text.Length)
               name.Append( text[++i] );
            else if (text[i] != '/')
               name.Append( text[i] );
            else if (name.Length > 0)
            {
               elements.Add( new PathElement( InspectionPlanEntity.Part, name.ToString() ) );
               name.Clear();
            }
         }

         if (name.Length > 0)
            elements.Add( new PathElement( InspectionPlanEntity.Part, name.ToString() ) );
         return new PathInformation( elements );
      }

      /// <summary>The paths without repetitions and without paths that lie below another of them; none for null.</summary>
      public static PathInformation[] RemoveChildPathsAndDoublePaths( this PathInformation[]? paths )
      {
         var distinct = paths?.Distinct().ToArray() ?? [];
         return distinct.Where( path => !distinct.Any( other => !other.Equals( path ) && path.IsAtOrBelow( other ) ) ).ToArray();
      }

      /// <summary>The deepest part path above or at all of the <paramref name="paths"/>.</summary>
      public static PathInformation FindCommonParentPart( this IEnumerable<PathInformation> paths )
      {
         IEnumerable<PathElement>? common = null;
         foreach (var path in paths)
            common = common is null ? path.ToArray() : common.Zip( path ).TakeWhile( pair => pair.First == pair.Second ).Select( pair => pair.First ).ToArray();

         var result = new PathInformation( common ?? [] );
         while (result.Type != InspectionPlanEntity.Part)
            result = result.ParentPath;
         return result;
      }

      /// <summary>Whether the <paramref name="path"/> is <paramref name="start"/> or lies below it.</summary>
      internal static bool IsAtOrBelow( this PathInformation path, PathInformation start ) => path.Take( start.Count() ).SequenceEqual( start );
   }
}
