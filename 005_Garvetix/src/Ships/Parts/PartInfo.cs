using System;
using System.Runtime.CompilerServices;
using Halfling.Geometry;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Blueprints;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts;

/// <summary>
/// Only fields marked Serialize are saved: rules, location and rotation. Rect values are always
/// derived.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal struct PartInfo : IEquatable<PartInfo>, IComparable<PartInfo>
{
	[Serialize] public PartRules Rules;
	[Serialize] public IntVector2 Location;
	[Serialize] public int Rotation;

	public readonly IntRect Rect => Rules.GetRect(Location, Rotation);

	/// <summary>
	/// A part is never flipped (see <see cref="CommonBasePart.FlipX"/>).
	/// </summary>
	public readonly bool FlipX => false;
	public readonly IntRect PhysicalRect => Rules.GetPhysicalRect(Location, Rotation);

	/// <summary>
	/// The center of the part's rect, in ship space.
	/// </summary>
	public readonly Vector2 LocalCenter => ((Rect)Rect).Center;

	/// <summary>
	/// The parts to be built under this one before it (see <see cref="PartRules.UnderlyingPart"/>
	/// and <see cref="PartRules.UnderlyingPartPerTile"/>): one in its place, or one on each tile of
	/// its physical rect; none when its rules lay nothing under it.
	/// </summary>
	public readonly System.Collections.Generic.IEnumerable<PartInfo> GetUnderlyingConstructions()
	{
		var result = new System.Collections.Generic.List<PartInfo>();
		if (Rules.UnderlyingPart != default)
		{
			result.Add(new PartInfo(Rules.ShipRules.PartsByID[Rules.UnderlyingPart], Location, Rotation));
		}
		else if (Rules.UnderlyingPartPerTile != default)
		{
			var tileRules = Rules.ShipRules.PartsByID[Rules.UnderlyingPartPerTile];
			foreach (IntVector2 tile in PhysicalRect)
				result.Add(new PartInfo(tileRules, tile, 0));
		}
		return result;
	}

	public PartInfo(PartRules rules, IntVector2 loc, int rot)
	{
		if (rules == null)
			throw new ArgumentNullException(nameof(rules));

		Rules = rules;
		Location = loc;
		Rotation = rot;
	}

	/// <summary>
	/// The part that <paramref name="saveData"/> names, its kind looked up in
	/// <paramref name="shipRules"/>; an ID the rules do not know throws.
	/// </summary>
	public PartInfo(PartSaveData saveData, ShipRules shipRules)
	{
		if (shipRules == null)
			throw new ArgumentNullException(nameof(shipRules));

		Rules = shipRules.PartsByID[saveData.ID];
		Location = saveData.Location;
		Rotation = saveData.Rotation;
	}

	public PartInfo(CommonBasePart part)
	{
		if (part == null)
			throw new ArgumentNullException(nameof(part));

		Rules = part.Rules;
		Location = part.Location;
		Rotation = part.Rotation;
	}

	public readonly bool Equals(PartInfo other)
	{
		return Equals(Rules, other.Rules) &&
			Location.Equals(ref other.Location) &&
			Rotation == other.Rotation;
	}

	public override readonly bool Equals(object? obj)
	{
		return obj is PartInfo other && Equals(other);
	}

	public override readonly int GetHashCode()
	{
		// A default struct has null Rules, so it hashes with 0 there.
		var hash = Rules?.GetHashCode() ?? 0;
		hash = (hash * 397) ^ Location.GetHashCode();
		hash = (hash * 397) ^ Rotation;
		return hash;
	}

	/// <summary>
	/// Orders by X then Y only; parts with the same location but different rules or rotation
	/// compare as 0 while Equals may still be false.
	/// </summary>
	public readonly int CompareTo(PartInfo other)
	{
		var d = Location.X.CompareTo(other.Location.X);
		if (d == 0)
			d = Location.Y.CompareTo(other.Location.Y);
		return d;
	}

	public override readonly string ToString()
	{
		return $"{Rules.ID} {Location} {Rotation}";
	}

	/// <summary>
	/// With ignoreRotation the match is by occupied rect, so any rotation covering the same cells
	/// is found.
	/// </summary>
	public readonly Part? GetPart(Ship ship, bool ignoreRotation = false)
	{
		return ignoreRotation ?
			ship.Parts.GetExactPart(Rules, Rect, PartRectType.Normal) :
			ship.Parts.GetExactPart(Rules, Location, Rotation, PartRectType.Normal);
	}

	public readonly BlueprintPart? GetBlueprintPart(Ship ship, bool ignoreRotation = false)
	{
		return ignoreRotation ?
			ship.BlueprintParts.GetExactPart(Rules, Rect, PartRectType.Normal) :
			ship.BlueprintParts.GetExactPart(Rules, Location, Rotation, PartRectType.Normal);
	}

	/// <summary>
	/// The part turned <paramref name="rotations"/> quarter turns (in the sense part rotations
	/// turn) about the cell corner <paramref name="center"/>: its rect's center moves round, and a
	/// rotateable part turns with it (one that cannot rotate keeps its rotation).
	/// </summary>
	public readonly PartInfo RotateAround(IntVector2 center, int rotations)
	{
		var result = this;
		int turns = ((rotations % 4) + 4) % 4;
		if (result.Rules.IsRotateable)
			result.Rotation = (Rotation + turns) % 4;
		IntRect rect = Rect;
		// Twice the coordinates, so the rect's center stays whole.
		int px = rect.Left * 2 + rect.Width - center.X * 2;
		int py = rect.Top * 2 + rect.Height - center.Y * 2;
		for (int i = 0; i < turns; i++)
			(px, py) = (-py, px);
		IntVector2 size = result.Rules.GetSize(result.Rotation);
		result.Location = new IntVector2((px + center.X * 2 - size.X) >> 1, (py + center.Y * 2 - size.Y) >> 1);
		return result;
	}

	public readonly PartInfo MirrorX(Halfling.Range<int> shipBounds)
	{
		var result = this;
		// Reflects the near edge about the bounds. With bounds 0..10, X 2 and width 3, the result
		// is 0 + (10 - 2) - 3 = 5. Width uses the pre-flip rotation.
		result.Location.X = shipBounds.Min + (shipBounds.Max - result.Location.X) - result.Rect.Width;
		if (result.Rules.IsRotateable)
			result.Rotation = result.Rules.FlipHRotate![result.Rotation];
		if (result.Rules.UsePartWhenFlipped != null)
			result.Rules = result.Rules.ShipRules.PartsByID[result.Rules.UsePartWhenFlipped.Value];
		return result;
	}

	public readonly PartInfo MirrorY(Halfling.Range<int> shipBounds)
	{
		var result = this;
		// Same reflection as MirrorX along Y, using the rect height.
		result.Location.Y = shipBounds.Min + (shipBounds.Max - result.Location.Y) - result.Rect.Height;
		if (result.Rules.IsRotateable)
			result.Rotation = result.Rules.FlipVRotate![result.Rotation];
		if (result.Rules.UsePartWhenFlipped != null)
			result.Rules = result.Rules.ShipRules.PartsByID[result.Rules.UsePartWhenFlipped.Value];
		return result;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static implicit operator PartInfo(CommonBasePart part)
	{
		// Unlike the constructor, this has no null check.
		return new(part.Rules, part.Location, part.Rotation);
	}

	public static bool operator==(PartInfo pi1, PartInfo pi2) => pi1.Equals(pi2);
	public static bool operator!=(PartInfo pi1, PartInfo pi2) => !pi1.Equals(pi2);
}
