/*
 * Picks a sprite for a damage value by mapping fractions between MinDamageFraction and
 * MaxDamageFraction onto equal slots of DamageLevels.
 */
using System;

namespace Garvetix.Ships.Rendering;

class UnambiguousBlendSprite
{
	public AtlasSprite[] DamageLevels;
	public float MinDamageFraction;
	public float MaxDamageFraction;

	public static readonly UnambiguousBlendSprite Empty = new UnambiguousBlendSprite
		{DamageLevels = Array.Empty<AtlasSprite>(), MinDamageFraction = 0, MaxDamageFraction = 1};

	public AtlasSprite? GetAtlasSpriteForDamage(float damageFraction)
	{
		if (DamageLevels.Length == 0 || damageFraction > MaxDamageFraction)
		{
			return null;
		}

		damageFraction = Halfling.Mathx.InverseLerp(MinDamageFraction, MaxDamageFraction, damageFraction);
		int levelInd = (int) (damageFraction * DamageLevels.Length);
		// With four levels, damage equal to the maximum scales to 4, past the last index, so it is
		// clamped to 3.
		levelInd = Halfling.Mathx.Min(DamageLevels.Length - 1, levelInd);
		return DamageLevels[levelInd];
	}
}
