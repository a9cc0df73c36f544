/*
 * Defines two serializable data types for ship roles: a value record of one role's priority under
 * a priority key moving between two values, with field-wise equality, hashing and a reversal, and
 * a rules class holding two colors and two float ranges.
 */
using Halfling;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Roles;
#region RolePriorityChange
[ReflectiveSerialization(Explicit = true)]
internal struct RolePriorityChange : IEquatable<RolePriorityChange>
{
	[Serialize] public int RoleID;
	[Serialize] public PriorityKey PriorityKey;
	[Serialize] public int FromPriority;
	[Serialize] public int ToPriority;
	public RolePriorityChange(int roleID, PriorityKey priorityKey, int fromPriority, int toPriority)
	{
		RoleID = roleID;
		PriorityKey = priorityKey;
		FromPriority = fromPriority;
		ToPriority = toPriority;
	}
	public readonly bool Equals(RolePriorityChange other)
	{
		return RoleID == other.RoleID && PriorityKey.Equals(other.PriorityKey) && FromPriority == other.FromPriority && ToPriority == other.ToPriority;
	}
	public override readonly bool Equals(object obj)
	{
		return obj is RolePriorityChange other && Equals(other);
	}
	/// <summary>
	/// Fields are folded in order by multiplying by 397 and then XORing. With RoleID 1, a key hash
	/// of 0, From 2 and To 3, the steps give 397, then 157611, then 62571564. Swapping From and To
	/// changes the result.
	/// </summary>
	public override readonly int GetHashCode()
	{
		int hashCode = RoleID;
		hashCode = (hashCode * 397) ^ PriorityKey.GetHashCode();
		hashCode = (hashCode * 397) ^ FromPriority;
		hashCode = (hashCode * 397) ^ ToPriority;
		return hashCode;
	}
	/// <summary>
	/// Swaps only From and To, so the result undoes this change. Reversing twice gives a value
	/// equal to the original.
	/// </summary>
	public readonly RolePriorityChange Reverse()
	{
		return new RolePriorityChange(RoleID, PriorityKey, ToPriority, FromPriority);
	}
	public static bool operator ==(RolePriorityChange left, RolePriorityChange right)
	{
		return left.Equals(right);
	}
	public static bool operator !=(RolePriorityChange left, RolePriorityChange right)
	{
		return !left.Equals(right);
	}
}
#endregion RolePriorityChange
#region RoleRules
/// <summary>
/// Unlike the struct, this class also carries the portable hashing attribute.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashingAttribute(Explicit = true)]
internal class RoleRules
{
	[Serialize] public Color DefaultRoleColor;
	[Serialize] public Color NewRoleColor;
	[Serialize] public Range<float> RoleColorSRange;
	[Serialize] public Range<float> RoleColorVRange;
}
#endregion RoleRules
