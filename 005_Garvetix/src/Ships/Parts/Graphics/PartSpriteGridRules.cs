using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Graphics
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SpriteGrid")]
	[ReflectivePortableHashing(Explicit = true)]
    internal class PartSpriteGridRules : PartSpriteRules
    {
		/// <summary>
		/// Number of cells in X and Y; it sets the size of the component's sprite array.
		/// </summary>
		[Serialize]
		public IntVector2 GridSize;

        /// <summary>
        /// Optional, so it stays at its default when omitted from the rules.
        /// </summary>
        [Serialize(Optional = true)]
		public Vector2 GridSpacing;

		/// <summary>
		/// The cells' sprites by damage: each entry is one variant (a cell picks one by its hash)
		/// holding the sprites from undamaged to most damaged. When omitted, every cell shows
		/// <see cref="PartSpriteRules.AtlasSprite"/> at any damage.
		/// </summary>
		[Serialize(Optional = true)]
		public AtlasSprite[][]? RandomDamageLevels;

		/// <summary>
		/// When set, the part's construction progress rather than its health picks the damage
		/// level.
		/// </summary>
		[Serialize(Optional = true)]
		public bool UseConstructionProgressAsDamage;

		private AtlasSprite[][]? _randomDamageLevelSprites;

		public AtlasSprite[][] RandomDamageLevelSprites
			=> _randomDamageLevelSprites ??= RandomDamageLevels ?? new[] { new[] { AtlasSprite } };

		/// <summary>
		/// Whether a variant has more than one sprite, so damage changes what a cell shows.
		/// </summary>
		public bool HasDamageLevels => RandomDamageLevelSprites.Any(levels => levels.Length > 1);

		/// <summary>
		/// The sprite of variant <paramref name="randomIndex"/> for a damage of
		/// <paramref name="damageFraction"/> (0 undamaged, 1 destroyed), the levels dividing the
		/// range evenly.
		/// </summary>
		public AtlasSprite GetAtlasSpriteForDamage(int randomIndex, float damageFraction)
		{
			AtlasSprite[] levels = RandomDamageLevelSprites[randomIndex];
			int level = Mathx.Clamp((int)(damageFraction * levels.Length), 0, levels.Length - 1);
			return levels[level];
		}

		public override IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
		{
			if (layerID == Layer)
			{
				foreach (AtlasSprite[] levels in RandomDamageLevelSprites)
				{
					foreach (AtlasSprite sprite in levels)
					{
						yield return sprite;
					}
				}
			}
		}

		public override PartComponent CreateComponent()
        {
			return new PartSpriteGrid(this);
        }
	}
}
