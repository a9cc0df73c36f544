#nullable enable
using System;
using Garvetix.Ships.Parts;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Resources;

/// <summary>
/// One resource supplier link of a ship, added or removed by a <see cref="ResourcesUpdateInfo"/>:
/// the part that supplies and the part it supplies, in the order the ship's metadata keeps them
/// (supplier as key, as BaseResourceConsumer reads them). Equal when both parts are.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal struct SupplierTargetChange : IEquatable<SupplierTargetChange>
{
	[Serialize]
	public PartInfo SourcePart;

	[Serialize]
	public PartInfo TargetPart;

	public SupplierTargetChange(PartInfo sourcePart, PartInfo targetPart)
	{
		SourcePart = sourcePart;
		TargetPart = targetPart;
	}

	public readonly bool Equals(SupplierTargetChange other)
	{
		return SourcePart.Equals(other.SourcePart) && TargetPart.Equals(other.TargetPart);
	}

	public override readonly bool Equals(object? obj)
	{
		return obj is SupplierTargetChange other && Equals(other);
	}

	public override readonly int GetHashCode()
	{
		return SourcePart.GetHashCode() * 397 ^ TargetPart.GetHashCode();
	}

	public static bool operator ==(SupplierTargetChange left, SupplierTargetChange right)
	{
		return left.Equals(right);
	}

	public static bool operator !=(SupplierTargetChange left, SupplierTargetChange right)
	{
		return !left.Equals(right);
	}
}
