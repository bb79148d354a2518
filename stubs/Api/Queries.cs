// Stand-in for the published API client library: measurement queries and search conditions.

using System;

namespace Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest
{
   /// <summary>Which measurements to return with respect to aggregation.</summary>
   public enum AggregationMeasurementSelection
   {
      Default,
      All
   }

   /// <summary>A selection of all attributes.</summary>
   public enum AllAttributeSelection
   {
      Default,
      All
   }

   /// <summary>The direction of an order.</summary>
   public enum OrderDirection
   {
      Asc,
      Desc
   }

   /// <summary>The entity an order key belongs to.</summary>
   public enum Entity
   {
      Measurement
   }

   /// <summary>The comparison of a search condition.</summary>
   public enum Operation
   {
      Equal,
      IsDifferentFrom,
      GreaterThanOrEqual,
      LessThanOrEqual
   }

   /// <summary>Sorts results by an attribute.</summary>
   public sealed class Order
   {
      /// <summary>Initializes a new instance of the <see cref="Order"/> class.</summary>
      public Order( ushort attribute, OrderDirection direction, Entity entity )
      {
         Attribute = attribute;
         Direction = direction;
         Entity = entity;
      }

      /// <summary>The attribute key.</summary>
      public ushort Attribute { get; }

      /// <summary>The direction.</summary>
      public OrderDirection Direction { get; }

      /// <summary>The entity the key belongs to.</summary>
      public Entity Entity { get; }
   }

   /// <summary>The attributes a query returns.</summary>
   public sealed class AttributeSelector
   {
      /// <summary>Selects all attributes.</summary>
      public AttributeSelector( AllAttributeSelection selection )
      {
      }

      /// <summary>Selects the given attributes.</summary>
      public AttributeSelector( ushort[] attributes )
      {
         Attributes = attributes;
      }

      /// <summary>The selected keys; null for all.</summary>
      public ushort[]? Attributes { get; }
   }

   /// <summary>A condition that measurements must meet.</summary>
   public abstract class GenericSearchCondition
   {
   }

   /// <summary>Compares an attribute with a value.</summary>
   public sealed class GenericSearchAttributeCondition : GenericSearchCondition
   {
      /// <summary>The attribute key.</summary>
      public ushort Attribute { get; set; }

      /// <summary>The comparison.</summary>
      public Operation Operation { get; set; }

      /// <summary>The value to compare with.</summary>
      public string Value { get; set; } = "";
   }

   /// <summary>Met where all of its conditions are met.</summary>
   public sealed class GenericSearchAnd : GenericSearchCondition
   {
      /// <summary>Initializes a new instance of the <see cref="GenericSearchAnd"/> class.</summary>
      public GenericSearchAnd( GenericSearchCondition[] conditions )
      {
         Conditions = conditions;
      }

      /// <summary>The conditions.</summary>
      public GenericSearchCondition[] Conditions { get; }
   }

   /// <summary>What measurement queries have in common.</summary>
   public abstract class AbstractMeasurementFilterAttributes
   {
      /// <summary>The measurements to return; null for all.</summary>
      public Guid[]? MeasurementUuids { get; set; }

      /// <summary>The condition the measurements meet; null for none.</summary>
      public GenericSearchCondition? SearchCondition { get; set; }

      /// <summary>The measurement attributes to return; null for all.</summary>
      public AttributeSelector? RequestedMeasurementAttributes { get; set; }

      /// <summary>Which measurements to return with respect to aggregation.</summary>
      public AggregationMeasurementSelection AggregationMeasurements { get; set; }
   }

   /// <summary>A query for measurements.</summary>
   public sealed class MeasurementFilterAttributes : AbstractMeasurementFilterAttributes
   {
      /// <summary>The order of the result.</summary>
      public Order[] OrderBy { get; set; } = [];

      /// <summary>The largest number of measurements to return; negative for no limit.</summary>
      public int LimitResult { get; set; } = -1;
   }

   /// <summary>A query for measurements with their values.</summary>
   public sealed class MeasurementValueFilterAttributes : AbstractMeasurementFilterAttributes
   {
      /// <summary>The value attributes to return; null for all.</summary>
      public AttributeSelector? RequestedValueAttributes { get; set; }
   }
}
