using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Zenlelio.WELVIREL.PiWeb.Api.Common.Data;
using Zenlelio.WELVIREL.PiWeb.InspectionPlan;

namespace Zenlelio.WELVIREL.PiWeb.DataService.Soap
{
   /// <summary>An attribute as the archive stores it.</summary>
   public sealed class Attribute
   {
      /// <summary>The attribute key.</summary>
      [XmlAttribute]
      public ushort Key { get; set; }

      /// <summary>The value as text.</summary>
      [XmlAttribute]
      public string Value { get; set; } = "";
   }

   /// <summary>One element of a path, with its type, as the archive stores it.</summary>
   public sealed class PathElement
   {
      /// <summary>The type of the element.</summary>
      [XmlAttribute]
      public InspectionPlanEntity Type { get; set; }

      /// <summary>The name of the element.</summary>
      [XmlAttribute]
      public string Value { get; set; } = "";
   }

   /// <summary>A part or characteristic as the archive stores it.</summary>
   [XmlInclude( typeof( InspectionPlanPart ) ), XmlInclude( typeof( InspectionPlanCharacteristic ) )]
   public abstract class InspectionPlanBase
   {
      /// <summary>The uuid of the entity.</summary>
      [XmlAttribute]
      public Guid Uuid { get; set; }

      /// <summary>The path of the entity.</summary>
      public PathElement[] Path { get; set; } = [];

      /// <summary>The attributes of the entity.</summary>
      public Attribute[] Attributes { get; set; } = [];
   }

   /// <summary>A part as the archive stores it.</summary>
   public sealed class InspectionPlanPart : InspectionPlanBase
   {
   }

   /// <summary>A characteristic as the archive stores it.</summary>
   public sealed class InspectionPlanCharacteristic : InspectionPlanBase
   {
   }

   /// <summary>The parts and characteristics of one archive entry.</summary>
   public sealed class InspectionPlanCollection
   {
      /// <summary>The items.</summary>
      [XmlElement( "Item" )]
      public List<InspectionPlanBase> Items { get; set; } = [];

      /// <summary>The number of items.</summary>
      public int Count => Items.Count;

      /// <summary>Adds the <paramref name="item"/>.</summary>
      public void Add( InspectionPlanBase item, VersionInfo? versionInfo ) => Items.Add( item );
   }
}
