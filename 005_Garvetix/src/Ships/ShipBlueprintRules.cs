/*
 * Holds the data-driven settings for drawing blueprint and redprint overlays: materials, atlas
 * parameters, external wall rules and a repair-indicator sprite. Only members marked Serialize are
 * read, because Explicit is set, so the texture arrays stay null until some code assigns them.
 */
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Graphics;
using Halfling.IO;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Collections.Generic;
using Halfling.Geometry;

namespace Garvetix.Ships
{
    [ReflectiveSerialization(Explicit = true)]
    internal class ShipBlueprintRules
    {
        [Serialize] public AtlasTextureParams AtlasTextureParams;
        [Serialize] public Material Material;
        [Serialize] public Material InvalidMaterial;

        [Serialize] public ExternalBlueprintWallRules ExternalWalls;

        public Texture[] AtlasTextures;
    }

    [ReflectiveSerialization(Explicit = true)]
    internal class ShipRedprintRules
    {
        [Serialize] public Material Material;

        [Serialize] public AtlasTextureParams RepairIndicatorAtlasTextureParams;
        [Serialize] public Material IndicatorsMaterial;
        [Serialize] public AtlasSprite RepairIndicatorSprite;

        public Texture[] AtlasTextures;
        public Texture[] IndicatorsAtlasTextures;

        /// <summary>
        /// Yields the single repair indicator sprite, so a caller packing the indicator atlas gets
        /// a one-item sequence.
        /// </summary>
        public IEnumerable<AtlasSprite> GetIndicatorsAtlasSprites()
        {
            yield return RepairIndicatorSprite;
        }
    }
}
