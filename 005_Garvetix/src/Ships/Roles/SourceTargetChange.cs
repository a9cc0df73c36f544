/*
 * A serialisable pair of source and target part info with value equality, so it can serve as a key
 * in a set or dictionary.
 */
#nullable enable
using System;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Roles;

[ReflectiveSerialization(Explicit = true)]
internal struct SourceTargetChange : IEquatable<SourceTargetChange>
{
	[Serialize]
	public PartInfo SourcePart;

	[Serialize]
	public PartInfo TargetPart;

	public SourceTargetChange(PartInfo sourcePart, PartInfo targetPart)
	{
		SourcePart = sourcePart;
		TargetPart = targetPart;
	}

	public readonly bool Equals(SourceTargetChange other)
	{
		if (SourcePart.Equals(other.SourcePart))
		{
			return TargetPart.Equals(other.TargetPart);
		}
		return false;
	}

	public override readonly bool Equals(object? obj)
	{
		if (obj is SourceTargetChange other)
		{
			return Equals(other);
		}
		return false;
	}

	public override readonly int GetHashCode()
	{
		// The hash depends on order, so swapping source and target usually changes it. Equals also
		// treats the swapped pair as a different value.
		return SourcePart.GetHashCode() * 397 ^ TargetPart.GetHashCode();
	}

	public static bool operator ==(SourceTargetChange left, SourceTargetChange right)
	{
		return left.Equals(right);
	}

	public static bool operator !=(SourceTargetChange left, SourceTargetChange right)
	{
		return !left.Equals(right);
	}
}
