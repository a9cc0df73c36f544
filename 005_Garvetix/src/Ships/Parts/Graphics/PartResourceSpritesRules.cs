/*
 * Serialized settings for the resource sprite component, and the mapping from a stored amount to
 * one of the ordered level sprites. An optional modulus wraps both amounts. The fraction comes
 * from the maximum or from an explicit range, and is then scaled to a level by the rounding mode.
 * Below the first level the result is null; above the last it stays on the last sprite.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Graphics;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ResourceSprites")]
[ReflectivePortableHashing(Explicit = true)]
internal class PartResourceSpritesRules : ChainablePartComponentRules
{
	public enum RoundMode
	{
		Up,
		Down,
		Nearest
	}

	[Serialize]
	public ID<PartComponentRules> ResourceStorage;

	[Serialize]
	public AtlasSprite[] ResourceLevels;

	[Serialize]
	public ID<ShipRenderLayerRules> Layer;

	[Serialize(Optional = true)]
	public int RangeLow;

	[Serialize(Optional = true)]
	public int RangeHigh;

	[Serialize(Optional = true)]
	public int Modulus;

	[Serialize(Optional = true)]
	public bool HasZeroResourceSprite;

	[Serialize(Optional = true)]
	public RoundMode Round;

	[Serialize(Optional = true)]
	public ID<PartComponentRules>? AnimationToggle;

	[Serialize(Optional = true)]
	public ID<PartComponentRules>? AnimationSpeedFactor;

	[Serialize(Optional = true)]
	public Range<float> AnimationSpeedFactorRenormalize = new Range<float>(0f, 1f);

	public override PartComponent CreateComponent()
	{
		return new PartResourceSprites(this);
	}

	public AtlasSprite? GetAtlasSprite(int resources, int maxResources)
	{
		if (ResourceLevels.Length == 0)
		{
			return null;
		}
		// Both amounts wrap: with modulus 10, 23 of 25 becomes 3 of 5.
		if (Modulus != 0)
		{
			resources %= Modulus;
			maxResources %= Modulus;
		}
		// When both range bounds are zero, the fraction is relative to the maximum; otherwise it
		// is the position within RangeLow..RangeHigh.
		double fraction = ((RangeLow == 0 && RangeHigh == 0) ? ((double)resources / (double)maxResources) : ((double)(resources - RangeLow) / (double)(RangeHigh - RangeLow)));
		int level;
		// With 4 sprites, fraction 0.5 and Down: with a zero sprite, 0.5×3 = 1.5 → 1; without one,
		// 0.5×4 = 2 → 2 − 1 = 1, and fraction 0 gives −1, so null.
		if (HasZeroResourceSprite)
		{
			level = (int)RoundValue(fraction * (ResourceLevels.Length - 1));
		}
		else
		{
			level = (int)RoundValue(fraction * ResourceLevels.Length) - 1;
		}
		if (level < 0)
		{
			return null;
		}
		if (level >= ResourceLevels.Length)
		{
			AtlasSprite[] resourceLevels = ResourceLevels;
			return resourceLevels[resourceLevels.Length - 1];
		}
		return ResourceLevels[level];
	}

	public override IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
	{
		if (layerID == Layer)
		{
			AtlasSprite[] resourceLevels = ResourceLevels;
			for (int i = 0; i < resourceLevels.Length; i++)
			{
				yield return resourceLevels[i];
			}
		}
	}

	private double RoundValue(double value)
	{
		double result;
		switch (Round)
		{
		case RoundMode.Up:
			result = Mathx.Ceiling(value);
			break;
		case RoundMode.Down:
			result = Mathx.Floor(value);
			break;
		case RoundMode.Nearest:
			result = Mathx.Round(value);
			break;
		default:
			throw new Exception("Unknown rounding mode.");
		}
		return result;
	}
}
