/*
 * A serialisable value that records a source part moving from one role ID to another. Equality
 * covers all three fields, so the value can act as a set or dictionary key. Reverse swaps the two
 * role IDs, so reversing twice gives back an equal value.
 */
#nullable enable
using System;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Roles;

[ReflectiveSerialization(Explicit = true)]
internal struct SourceRoleChange : IEquatable<SourceRoleChange>
{
	[Serialize]
	public PartInfo SourcePart;

	[Serialize]
	public int FromRoleID;

	[Serialize]
	public int ToRoleID;

	/// <summary>
	/// The roleId parameter becomes ToRoleID.
	/// </summary>
	public SourceRoleChange(PartInfo sourcePart, int fromRoleId, int roleId)
	{
		SourcePart = sourcePart;
		FromRoleID = fromRoleId;
		ToRoleID = roleId;
	}

	public readonly bool Equals(SourceRoleChange other)
	{
		if (SourcePart.Equals(other.SourcePart) && FromRoleID == other.FromRoleID)
		{
			return ToRoleID == other.ToRoleID;
		}
		return false;
	}

	public override readonly bool Equals(object? obj)
	{
		if (obj is SourceRoleChange other)
		{
			return Equals(other);
		}
		return false;
	}

	public override readonly int GetHashCode()
	{
		int hashCode = SourcePart.GetHashCode();
		// Multiplying by 397 before each XOR makes field order matter. As a result, (from 1, to 2)
		// and (from 2, to 1) usually hash differently, just as Equals treats them as different.
		hashCode = hashCode * 397 ^ FromRoleID;
		return hashCode * 397 ^ ToRoleID;
	}

	public readonly SourceRoleChange Reverse()
	{
		return new SourceRoleChange(SourcePart, ToRoleID, FromRoleID);
	}

	public static bool operator ==(SourceRoleChange left, SourceRoleChange right)
	{
		return left.Equals(right);
	}

	public static bool operator !=(SourceRoleChange left, SourceRoleChange right)
	{
		return !left.Equals(right);
	}
}
