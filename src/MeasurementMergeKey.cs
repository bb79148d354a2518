/*
 * Identifies a measurement for merging by its path plus an ordered list of attribute key/value
 * pairs, and provides a comparer so these keys can be matched in hashed collections.
 */
using System;
using System.Collections.Generic;
using Zenlelio.WELVIREL.PiWeb.Api.DataService.Rest;

namespace Zenlelio.WELVIREL.PiWeb.QdbImage
{
	public class MeasurementMergeAttributeDescription
	{
		public MeasurementMergeAttributeDescription(ushort key, string value)
		{
			Key = key;
			// Null values are rejected here, so the comparer can call Equals and GetHashCode on
			// Value without null checks.
			Value = value ?? throw new ArgumentNullException(nameof(value));
		}

		public ushort Key { get; }
		public string Value { get; }
	}

	public class MeasurementMergeKey
	{
		public MeasurementMergeKey(PathInformation path, IReadOnlyList<MeasurementMergeAttributeDescription> attributes)
		{
			Path = path ?? throw new ArgumentNullException(nameof(path));
			Attributes = attributes ?? throw new ArgumentNullException(nameof(attributes));
		}

		public PathInformation Path { get; }
		public IReadOnlyList<MeasurementMergeAttributeDescription> Attributes { get; }
	}

	public class MeasurementMergeKeyEqualityComparer : IEqualityComparer<MeasurementMergeKey>
	{
		public bool Equals(MeasurementMergeKey x, MeasurementMergeKey y)
		{
			if (ReferenceEquals(x, y))
				return true;

			if (x == null || y == null)
				return false;

			if (!x.Path.Equals(y.Path))
				return false;

			if (x.Attributes.Count != y.Attributes.Count)
				return false;

			// Pairs are compared by position, so the same pairs in a different order make
			// different keys; values compare ordinally, so case matters.
			for (var i = 0; i < x.Attributes.Count; i++)
			{
				if (x.Attributes[i].Key != y.Attributes[i].Key
					|| !x.Attributes[i].Value.Equals(y.Attributes[i].Value, StringComparison.Ordinal))
				{
					return false;
				}
			}
			return true;
		}

		public int GetHashCode(MeasurementMergeKey obj)
		{
			// Folds each pair into the path hash with a times-31 step, so order affects the hash
			// just as it does in Equals.
			var hashCode = obj.Path.GetHashCode();
			foreach (var attribute in obj.Attributes)
				hashCode = (hashCode * 31) + (attribute.Key.GetHashCode() ^ attribute.Value.GetHashCode());
			return hashCode;
		}
	}
}
