/*
 * Holds the serialized settings for a blend sprite and creates PartBlendSprite components from
 * them. The ambiguous sprite definitions are expanded on the first lookup into a table keyed by
 * situation code. That table is then cached and shared by every component built from this rules
 * object.
 */
using Garvetix.Data;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Collections.Generic;

namespace Garvetix.Ships.Parts.Graphics {
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "BlendSprite")]
    [ReflectivePortableHashing(Explicit = true)]
    class PartBlendSpriteRules : ChainablePartComponentRules {
        Dictionary<byte, UnambiguousBlendSprite> _unambiguousSprites;

        [Serialize]
        public AmbiguousBlendSprite[] AmbiguousSprites;
        
        [Serialize]
        public ID<ShipRenderLayerRules> Layer;
        
        [Serialize(Optional = true)]
        public ID<PartCategory>[] BlendsWithCategories;

        [Serialize(Optional = true)]
        public PartRectType BlendCheckRectType;

        [Serialize(Optional = true)]
        public bool AllowUndefinedBlendSprites;

        [Serialize(Optional = true)]
        public bool RequireExternalWallsToBlend;

        [Serialize(Optional = true)]
        public IntVector2 CellOffset;

        /// <summary>
        /// Looking up a code with no entry throws KeyNotFoundException; AllowUndefinedBlendSprites
        /// is passed to the expansion that fills the table.
        /// </summary>
        public UnambiguousBlendSprite GetUnambiguousSprite(byte sitCode) {
            if(_unambiguousSprites is null) {
                _unambiguousSprites = new Dictionary<byte, UnambiguousBlendSprite>();
                AmbiguousBlendSprite.CreateUnambiguousSprites(AmbiguousSprites, _unambiguousSprites, AllowUndefinedBlendSprites);
            }
            return _unambiguousSprites[sitCode];
        }

        public override PartComponent CreateComponent() {
            return new PartBlendSprite(this);
        }

        /// <summary>
        /// Yields every damage-level sprite of every ambiguous sprite when the layer matches, and
        /// nothing for any other layer.
        /// </summary>
        public override IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID) {
            if(layerID == Layer) {
                foreach(var s in AmbiguousSprites) {
                    foreach(AtlasSprite a in s.DamageLevels) {
                        yield return a;
                    }
                }
            }
        }
    }
}
