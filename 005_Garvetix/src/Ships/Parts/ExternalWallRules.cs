/*
 * Holds serialized sprite rules for external walls on one render layer, and expands the ambiguous
 * sprites into a lookup keyed by situation code the first time one is requested.
 */
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts
{
    [ReflectiveSerialization(Explicit = true)]
    class ExternalWallRules
    {
        [Serialize]
        public AmbiguousBlendSprite[] AmbiguousSprites;
        [Serialize]
        public ID<ShipRenderLayerRules> Layer;

        Dictionary<byte, UnambiguousBlendSprite> _unambiguousSprites;

        public UnambiguousBlendSprite GetUnambiguousSprite(byte sitCode)
        {
            // Built on first lookup; a code with no entry makes the dictionary indexer throw
            // KeyNotFoundException.
            if (_unambiguousSprites == null)
            {
                _unambiguousSprites = new Dictionary<byte, UnambiguousBlendSprite>();
                AmbiguousBlendSprite.CreateUnambiguousSprites(AmbiguousSprites, _unambiguousSprites, false);
            }

            return _unambiguousSprites[sitCode];
        }
        public IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
        {
            // Yields every damage-level sprite of each ambiguous sprite only for the matching
            // layer; any other layer gets an empty sequence.
            if (layerID == Layer)
            {
                foreach (var sprite in this.AmbiguousSprites)
                    foreach (var damageSprite in sprite.DamageLevels)
                        yield return damageSprite;
            }
        }
    }
}
