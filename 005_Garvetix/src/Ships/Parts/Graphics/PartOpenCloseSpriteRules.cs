/*
 * Serialized settings for the open/close sprite component. Each sprite state is built from either
 * a single sprite or a list of damage-level sprites, and one form for each state is required. The
 * two lookup methods map a damage fraction to one of those levels.
 */
using System.Collections.Generic;
using System.Reflection;
using Garvetix.Data;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Graphics;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "OpenCloseSprite")]
[ReflectivePortableHashing(Explicit = true)]
internal class PartOpenCloseSpriteRules : OperationalChainablePartComponentRules
{
	/// <summary>
	/// Not serialized directly; the constructor fills it, indexed by damage level with the lowest
	/// damage first.
	/// </summary>
	public AtlasSprite[] OpenDamageLevelSprites;

	public AtlasSprite[] ClosedDamageLevelSprites;

	[Serialize]
	public ID<ShipRenderLayerRules> Layer;

	[GenericConstructor]
	public PartOpenCloseSpriteRules(GenericSerialReader reader, ProgressTracker pt)
	{
		// The reflective read fills the marked fields, such as Layer; the sprites are then read by
		// hand from alternative keys.
		reader.ReflectiveRead(this, false, pt, null);
		// The single-sprite key is checked first, so it wins when both forms are present.
		if (reader.HasValueAt("OpenAtlasSprite"))
		{
			AtlasSprite openSprite = reader.ReadFromPath<AtlasSprite>("OpenAtlasSprite", ReadFlags.None, (ProgressTracker)null, (MemberInfo)null);
			OpenDamageLevelSprites = new AtlasSprite[] { openSprite };
		}
		else
		{
			if (!reader.HasValueAt("OpenDamageLevels"))
			{
				throw new DeserializeException("OpenCloseSprite component must define one of 'OpenAtlasSprite' or 'OpenDamageLevels'.");
			}
			OpenDamageLevelSprites = reader.ReadFromPath<AtlasSprite[]>("OpenDamageLevels", ReadFlags.None, (ProgressTracker)null, (MemberInfo)null);
		}
		if (reader.HasValueAt("ClosedAtlasSprite"))
		{
			AtlasSprite closedSprite = reader.ReadFromPath<AtlasSprite>("ClosedAtlasSprite", ReadFlags.None, (ProgressTracker)null, (MemberInfo)null);
			ClosedDamageLevelSprites = new AtlasSprite[] { closedSprite };
			// Returns here to skip the final throw.
			return;
		}
		if (reader.HasValueAt("ClosedDamageLevels"))
		{
			ClosedDamageLevelSprites = reader.ReadFromPath<AtlasSprite[]>("ClosedDamageLevels", ReadFlags.None, (ProgressTracker)null, (MemberInfo)null);
			return;
		}
		throw new DeserializeException("OpenCloseSprite component must define one of 'ClosedAtlasSprite' or 'ClosedDamageLevels'.");
	}

	public override PartComponent CreateComponent()
	{
		return new PartOpenCloseSprite(this);
	}

	public override IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
	{
		// Yields for its own layer only: open sprites first, then closed ones.
		if (layerID == Layer)
		{
			AtlasSprite[] openDamageLevelSprites = OpenDamageLevelSprites;
			for (int i = 0; i < openDamageLevelSprites.Length; i++)
			{
				yield return openDamageLevelSprites[i];
			}
			openDamageLevelSprites = ClosedDamageLevelSprites;
			for (int i = 0; i < openDamageLevelSprites.Length; i++)
			{
				yield return openDamageLevelSprites[i];
			}
		}
	}

	public AtlasSprite GetOpenAtlasSpriteForDamage(float damageFraction)
	{
		// Truncates, then caps at the last index: with 3 levels, damage 0.5 gives 1.5 → 1, and
		// damage 1.0 gives 3 → 2.
		int level = (int)(damageFraction * OpenDamageLevelSprites.Length);
		level = Mathx.Min(OpenDamageLevelSprites.Length - 1, level);
		return OpenDamageLevelSprites[level];
	}

	public AtlasSprite GetClosedAtlasSpriteForDamage(float damageFraction)
	{
		int level = (int)(damageFraction * ClosedDamageLevelSprites.Length);
		level = Mathx.Min(ClosedDamageLevelSprites.Length - 1, level);
		return ClosedDamageLevelSprites[level];
	}
}
