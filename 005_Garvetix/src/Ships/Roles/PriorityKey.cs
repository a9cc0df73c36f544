using System;
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Halfling.Serialization;

namespace Garvetix.Ships.Roles;

/// <summary>
/// Names one crew job a role can give a priority to: a component (or a job standing in for one,
/// such as construction or fire fighting) of one kind of part.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal struct PriorityKey : IEquatable<PriorityKey>
{
	[Serialize] public ID<PartRules> PartID;
	[Serialize] public ID<PartComponentRules> ComponentID;

	public PriorityKey(ID<PartRules> partID, ID<PartComponentRules> componentID)
	{
		PartID = partID;
		ComponentID = componentID;
	}

	public readonly bool Equals(PriorityKey other) => PartID == other.PartID && ComponentID == other.ComponentID;

	public override readonly bool Equals(object? obj) => obj is PriorityKey other && Equals(other);

	public override readonly int GetHashCode() => HashCode.Combine(PartID, ComponentID);

	public override readonly string ToString() => $"{PartID}/{ComponentID}";

	public static bool operator ==(PriorityKey left, PriorityKey right) => left.Equals(right);

	public static bool operator !=(PriorityKey left, PriorityKey right) => !left.Equals(right);
}
