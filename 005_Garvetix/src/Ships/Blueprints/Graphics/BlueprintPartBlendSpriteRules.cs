/*
 * Serialized rules for a sprite that changes with its neighbours on a blueprint part. They create
 * the blueprint and destroyed-part components and list every damage-level sprite for the atlas. On
 * first use they expand the ambiguous sprites into one sprite per situation code. They also decide
 * whether the part in a given cell counts as something to blend with.
 */
using System;
using System.Linq;
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Repairs;
using Garvetix.Ships.Repairs.Graphics;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.PortableHashing;
using System.Collections.Generic;
using Halfling;

namespace Garvetix.Ships.Blueprints.Graphics
{
    [SerialDerivedType(TypeName = "BlueprintBlendSprite")]
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    class BlueprintPartBlendSpriteRules : PartComponentRules
    {
        //Where the sprite is to be positioned on the part, relative to its root cell.
        [Serialize(Optional = true)]
        public Vector2 Location;
        //The sprites, and which sitcodes they should display when.
        [Serialize]
        public AmbiguousBlendSprite[] AmbiguousSprites;

        /// <summary>
        /// Left null when omitted, which lets any part blend; an empty array would let none match.
        /// </summary>
        [Serialize(Optional = true)]
        public ID<PartCategory>[] BlendsWithCategories;

        [Serialize(Optional=true)]
        public PartRectType BlendCheckRectType;

        [Serialize(Optional=true)]
        public bool AllowUndefinedBlendSprites;

        [Serialize(Optional = true)]
        public bool RequireExternalWallsToBlend;

		[Serialize(Optional = true)]
		public IntVector2 CellOffset;

        /// <summary>
        /// Built lazily by the first GetUnambiguousSprite call and reused afterwards.
        /// </summary>
        Dictionary<byte, UnambiguousBlendSprite> _unambiguousSprites;
        public override BlueprintPartComponent CreateBlueprintComponent()
        {
            return new BlueprintPartBlendSprite(this);
        }

        public override DestroyedPartComponent CreateDestroyedComponent()
        {
            return new RedprintPartBlendSprite(this);
        }

        public override IEnumerable<AtlasSprite> GetBlueprintAtlasSprites()
        {
            // Flattens the damage-level sprites of every ambiguous sprite into one sequence.
            return AmbiguousSprites.SelectMany(a => a.DamageLevels);
        }
        public UnambiguousBlendSprite GetUnambiguousSprite(byte sitCode)
        {
            if (_unambiguousSprites == null)
            {
                _unambiguousSprites = new Dictionary<byte, UnambiguousBlendSprite>();
                AmbiguousBlendSprite.CreateUnambiguousSprites(AmbiguousSprites, _unambiguousSprites, AllowUndefinedBlendSprites);
            }
            // The dictionary indexer throws KeyNotFoundException for a situation code with no
            // entry.
            return _unambiguousSprites[sitCode];
        }

        /// <summary>
        /// Checks run in order: a part must occupy the cell when looked up with BlendCheckRectType,
        /// then its external walls may be required, then the category filter applies.
        /// </summary>
        public bool CanBlendWith(IntVector2 cell, AdjacencyFlags checkWalls, Func<IntVector2, PartRectType, PartInfo?> getPartAt)
        {
            PartInfo? pd = getPartAt(cell, BlendCheckRectType);
            if (!pd.HasValue)
            {
                return false;
            }
            if (RequireExternalWallsToBlend)
            {
                AdjacencyFlags actualWalls = pd.Value.Rules.GetExternalWalls(cell, pd.Value.Location, pd.Value.Rotation);
                // Every requested wall must be present, e.g. asking for two walls when the part
                // has only one leaves one flag after the mask, so the check fails.
                if ((actualWalls & checkWalls) != checkWalls)
                {
                    return false;
				}
            }
            if (BlendsWithCategories == null)
            {
                return true;
            }

            return pd.Value.Rules.TypeCategories.Any(cat => BlendsWithCategories.Contains(cat));
        }

    }
}
