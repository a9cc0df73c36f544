/*
 * Describes one serialized ship render layer: its stage, atlas, material and optional flags for
 * ghost, stencil, local-player-only, roof and inflate drawing. The unserialized ghost material and
 * atlas textures stay null until assigned, and layers sort by UniqueBucket.
 */
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Graphics;
using Halfling.IO;
using Halfling.Logging;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships
{
    [ReflectiveSerialization(Explicit = true)]
    internal class ShipRenderLayerRules : IComparable<ShipRenderLayerRules>
    { 
        [Serialize] public int UniqueBucket; 
        [Serialize] public ShipRenderStage RenderStage;
        [Serialize] public AtlasTextureParams AtlasTextureParams;
        [Serialize] public Material Material;
        [Serialize] public bool DrawWithShipGhost;
        [Serialize(Optional = true)] public bool DrawToStencilTexture;
        [Serialize(Optional = true)] public bool DrawForLocalPlayerOnly;
        [Serialize(Optional = true)] public bool IsRoof;
        [Serialize(Optional = true)] public float Inflate;

        public Material GhostMaterial;
        public Texture[] AtlasTextures;

        /// <summary>
        /// Orders layers by bucket difference: buckets 3 and 7 give -4, so bucket 3 sorts first;
        /// equal buckets compare as 0.
        /// </summary>
        int IComparable<ShipRenderLayerRules>.CompareTo(ShipRenderLayerRules other) =>
            UniqueBucket - other.UniqueBucket;
    }
}
