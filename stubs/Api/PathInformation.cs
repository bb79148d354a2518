// Stand-in for the published API client library: inspection plan paths.

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Data;

namespace Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest
{
   /// <summary>One element of a path: the name of a part or characteristic.</summary>
   public sealed record PathElement( InspectionPlanEntity Type, string Value )
   {
      /// <inheritdoc />
      public override string ToString() => Value;
   }

   /// <summary>The path of an inspection plan entity, compared by its elements.</summary>
   public sealed class PathInformation : IEnumerable<PathElement>
   {
      private readonly PathElement[] _Elements;

      /// <summary>Initializes a new instance of the <see cref="PathInformation"/> class.</summary>
      public PathInformation( IEnumerable<PathElement> elements )
      {
         _Elements = elements.ToArray();
      }

      /// <summary>The path of the root part.</summary>
      public static PathInformation Root { get; } = new( [] );

      /// <summary>Whether this is the root path.</summary>
      public bool IsRoot => _Elements.Length == 0;

      /// <summary>The path without its last element; the root for the root.</summary>
      public PathInformation ParentPath => IsRoot ? this : new PathInformation( _Elements.Take( _Elements.Length - 1 ) );

      /// <summary>The type of the last element; the root is a part.</summary>
      public InspectionPlanEntity Type => IsRoot ? InspectionPlanEntity.Part : _Elements[^1].Type;

      /// <summary>Appends the elements of <paramref name="b"/> to <paramref name="a"/>.</summary>
      public static PathInformation operator +( PathInformation a, PathInformation b ) => new( a._Elements.Concat( b._Elements ) );

      /// <summary>Drops the leading elements of <paramref name="basePath"/> from this path.</summary>
      public PathInformation RelativeTo( PathInformation basePath ) => new( _Elements.Skip( basePath._Elements.Length ) );

      /// <inheritdoc />
      public IEnumerator<PathElement> GetEnumerator() => ( (IEnumerable<PathElement>) _Elements ).GetEnumerator();

      IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

      /// <inheritdoc />
      public override bool Equals( object? obj ) => obj is PathInformation other && _Elements.SequenceEqual( other._Elements );

      /// <inheritdoc />
      public override int GetHashCode() => _Elements.Aggregate( 17, ( hash, element ) => hash * 31 + element.GetHashCode() );

      /// <inheritdoc />
      public override string ToString() => "/" + string.Concat( _Elements.Select( e => e.Value + "/" ) );
   }
}
