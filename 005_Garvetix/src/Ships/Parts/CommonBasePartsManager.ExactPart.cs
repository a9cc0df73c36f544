using Garvetix.Ships.Blueprints;
using Halfling.Geometry;

namespace Garvetix.Ships.Parts;

partial class CommonBasePartsManager<TPart>
{
	/// <summary>
	/// The part of kind <paramref name="rules"/> placed exactly at <paramref name="loc"/> with
	/// rotation <paramref name="rot"/>, or <c>null</c> when there is none.
	/// </summary>
	/// <param name="rectToCheck">Which of the part's rects is looked up (a part with an empty
	/// physical rect cannot be found by it).</param>
	public TPart GetExactPart(PartRules rules, IntVector2 loc, int rot, PartRectType rectToCheck = PartRectType.Normal)
	{
		if (rules == null)
			return null;
		IntRect rect = rectToCheck == PartRectType.Normal ? rules.GetRect(loc, rot) : rules.GetPhysicalRect(loc, rot);
		TPart part = this[rect.TopLeft, rectToCheck];
		return part != null && part.Rules == rules && part.Location == loc && part.Rotation == rot ? part : null;
	}

	/// <summary>
	/// The part of kind <paramref name="rules"/> whose rect is exactly <paramref name="rect"/>,
	/// whatever its rotation, or <c>null</c> when there is none.
	/// </summary>
	public TPart GetExactPart(PartRules rules, IntRect rect, PartRectType rectToCheck = PartRectType.Normal)
	{
		if (rules == null)
			return null;
		TPart part = this[rect.TopLeft, rectToCheck];
		if (part == null || part.Rules != rules)
			return null;
		IntRect partRect = rectToCheck == PartRectType.Normal ? part.Rect : part.PhysicalRect;
		return partRect == rect ? part : null;
	}

	/// <summary>
	/// The part matching <paramref name="info"/> exactly (kind, location and rotation).
	/// </summary>
	public TPart GetExactPart(PartInfo info, PartRectType rectToCheck = PartRectType.Normal)
		=> GetExactPart(info.Rules, info.Location, info.Rotation, rectToCheck);

	/// <summary>
	/// The part matching <paramref name="saveData"/> exactly; <c>null</c> also when the ship's
	/// rules know no part with its ID.
	/// </summary>
	public TPart GetExactPart(PartSaveData saveData, PartRectType rectToCheck = PartRectType.Normal)
	{
		if (!Ship.Rules.PartsByID.TryGetValue(saveData.ID, out PartRules rules))
			return null;
		return GetExactPart(rules, saveData.Location, saveData.Rotation, rectToCheck);
	}
}
