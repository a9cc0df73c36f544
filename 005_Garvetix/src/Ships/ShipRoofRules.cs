/*
 * Loads roof textures and packs roof decals into atlases as soon as the rules are deserialized,
 * then serves lookups by name. The constructor reads the serialized fields first, because both
 * loading steps depend on the folder lists and atlas parameters. For both textures and decals, the
 * first folder in the list wins over later ones when two files share a name. RoofDecals and
 * RoofTextureIDs are hashed. Decals are also grouped by name for the paint toolbox.
 */
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.IO;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;

namespace Garvetix.Ships
{
    [ReflectiveSerialization(Explicit = true), TrackMultipleReferences, ReflectivePortableHashing(Explicit = true),
        System.Diagnostics.CodeAnalysis.SuppressMessage("ReflectiveSerializationExplicitBehaviorInfo", "", Justification = ""),
        System.Diagnostics.CodeAnalysis.SuppressMessage("PortableHashingStableInfo", "", Justification = "")]
    internal partial class ShipRoofRules
    {
        [Serialize] public float RoofFadeInDuration;
        [Serialize] public float RoofFadeOutDuration;

        [Serialize(Optional = true)] public AbsolutePath[] RoofTexturesFolders;
        [Serialize(Optional = true)] public string DefaultRoofTexture;
        [Serialize] public Vector2 RoofTextureSizePerTile;

        [Serialize(Optional = true)] public AbsolutePath[] RoofDecalsFolders;
        /// <summary>
        /// The decals as the paint toolbox groups them; each group's folders add to the decals.
        /// </summary>
        [Serialize(Optional = true)] public DecalGroupRules[] RoofDecalGroups;
        [Serialize] public AtlasTextureParams DecalsAtlasParams;
        [Serialize] public IntVector2 DecalSizePerTile;

        /// <summary>
        /// Ranges used by the paint toolbox for base color saturation and value, base texture
        /// alpha, and the two decal layers.
        /// </summary>
        [Serialize] public Range<float> BaseColorSRange, BaseColorVRange, BaseTextureARange;
        [Serialize] public Range<float> Decals1SRange, Decals1VRange;
        [Serialize] public Range<float> Decals2SRange, Decals2VRange;

        [Serialize] public Color DefaultBaseColor, DefaultDecals1Color, DefaultDecals2Color;

        public Texture[] AtlasTextures;

        /// <summary>
        /// The decal IDs of each decal group.
        /// </summary>
        public readonly Dictionary<DecalGroupRules, List<string>> RoofDecalsByGroup = new Dictionary<DecalGroupRules, List<string>>();

        // The paint toolbox gives all decal layers the ranges of the first.
        public Range<float> DecalsSRange => Decals1SRange;
        public Range<float> DecalsVRange => Decals1VRange;

        [SuppressMessage("ReflectiveSerializationExplicitInfo", "", Justification = "")]
        [PortableHash] public IEnumerable<string> RoofTextureIDs => RoofTextures.Keys;
        public readonly SortedDictionary<string, Texture> RoofTextures = new SortedDictionary<string, Texture>();

        [SuppressMessage("ReflectiveSerializationExplicitInfo", "", Justification = "")]
        [PortableHash] public readonly SortedDictionary<string, RoofDecalInfo> RoofDecals = new SortedDictionary<string, RoofDecalInfo>(StringComparer.InvariantCulture);

        /// <summary>
        /// Order matters here: LoadRoofTextures and BuildRoofDecalsAtlas read RoofTexturesFolders,
        /// RoofDecalsFolders, RoofDecalGroups and DecalsAtlasParams, which exist only after
        /// ReflectiveRead.
        /// </summary>
        [GenericConstructor]
        private ShipRoofRules(GenericSerialReader reader, ProgressTracker pt)
        {
            reader.ReflectiveRead(this, progressTracker: pt);

            LoadRoofTextures();
            BuildRoofDecalsAtlas();
        }

        /// <summary>
        /// Reads a texture name from the given key and resolves it through GetRoofTexture. A
        /// missing key falls back to the default texture, or to null when no default is set.
        /// </summary>
        public Texture ReadRoofTexture(GenericSerialReader reader, string keyName)
        {
            if (reader.HasValueAt(keyName))
            {
                string roofTexName = reader.ReadFromPath<string>(keyName);
                return GetRoofTexture(roofTexName);
            }
            else if (DefaultRoofTexture != null)
            {
                // DefaultRoofTexture must match the file name of a loaded texture, otherwise the
                // indexer throws KeyNotFoundException.
                return RoofTextures[DefaultRoofTexture];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A null, empty or unknown name falls back to the default texture. The result is null only
        /// when no default is configured.
        /// </summary>
        public Texture GetRoofTexture(string texName)
        {
            if (!string.IsNullOrEmpty(texName) && RoofTextures.TryGetValue(texName, out var tex))
            {
                return tex;
            }
            else if (DefaultRoofTexture != null)
            {
                return RoofTextures[DefaultRoofTexture];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Reverse lookup by reference equality, scanning all textures in sorted name order.
        /// Returns null for a texture that did not come from RoofTextures.
        /// </summary>
        public string GetRoofTextureName(Texture tex)
        {
            foreach ((string name, var roofTex) in RoofTextures)
            {
                if (roofTex == tex) return name;
            }

            return null;
        }

        private void LoadRoofTextures()
        {
            if (RoofTexturesFolders != null)
            {
                // Walks the folders from last to first and keeps the first texture added under
                // each name, so the earliest folder in the list wins. With folders [A, B] that
                // both contain hull.png, B's file is added first, then replaced by A's file.
                for (int i = RoofTexturesFolders.Length - 1; i >= 0; i--)
                {
                    var path = RoofTexturesFolders[i];
                    foreach (var filePath in Directory.GetFiles(path, "*.png"))
                    {
                        string texName = Path.GetFileNameWithoutExtension(filePath);
                        // Skipping names already present keeps Add from throwing on duplicates and
                        // lets earlier folders override later ones.
                        if (!RoofTextures.ContainsKey(texName))
                        {
                            // Roof textures use Rewrap on both axes, so UVs outside 0 to 1 tile
                            // the image across the roof.
                            var tex = App.Graphics.Textures.Load(filePath, default(TextureSampleMode),
                            TextureUVMode.Rewrap, TextureUVMode.Rewrap);
                            RoofTextures.Add(texName, tex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Packs the decal images of the decal folders into the decal atlas. Each image is one decal,
        /// named by its file name (a later folder wins, as for the roof textures), and covers as many
        /// tiles as its pixel size holds DecalSizePerTile.
        /// </summary>
        private void BuildRoofDecalsAtlas()
        {
            // The sprites are keyed with invariant-culture ordering, which gives the atlas builder
            // a stable input order.
            var sprites = new SortedDictionary<string, AtlasSprite>(StringComparer.InvariantCulture);
            void AddFolders(AbsolutePath[] folders, List<string> names)
            {
                for (int i = folders.Length - 1; i >= 0; i--)
                {
                    foreach (var filePath in Directory.GetFiles(folders[i].ToString(), "*.png"))
                    {
                        string decalName = Path.GetFileNameWithoutExtension(filePath);
                        // As with textures, an earlier folder overrides a later one. The plain
                        // decal folders are scanned before the groups, so a plain folder's image
                        // wins over a group's file of the same name.
                        if (!sprites.ContainsKey(decalName))
                            sprites.Add(decalName, new AtlasSprite(filePath));
                        // A group lists every decal name found in its folders, even when the image
                        // came from another folder. A name is listed only once per group.
                        if (names != null && !names.Contains(decalName))
                            names.Add(decalName);
                    }
                }
            }
            if (RoofDecalsFolders != null)
                AddFolders(RoofDecalsFolders, null);
            if (RoofDecalGroups != null)
            {
                foreach (var group in RoofDecalGroups)
                {
                    var names = new List<string>();
                    // A group with null Folders still gets an entry, mapped to an empty list.
                    AddFolders(group.Folders ?? Array.Empty<AbsolutePath>(), names);
                    RoofDecalsByGroup[group] = names;
                }
            }

            // The loop below runs after the atlases are built and reads each sprite's UVRect and
            // SubLayerIndex.
            AtlasTextures = AtlasTools.BuildAtlases(sprites.Values, DecalsAtlasParams);
            foreach (var (name, sprite) in sprites)
            {
                // Tile size is the pixel size over DecalSizePerTile, clamped to at least 1. A
                // 96x32 image at 32x32 per tile gives 3x1. A 16x16 image gives 0 before the clamp,
                // so the result is 1x1.
                var size = new IntVector2(
                    Mathx.Max(1, (int)MathF.Round(sprite.Size.X / DecalSizePerTile.X)),
                    Mathx.Max(1, (int)MathF.Round(sprite.Size.Y / DecalSizePerTile.Y)));
                RoofDecals.Add(name, new RoofDecalInfo(sprite.UVRect, size, sprite.SubLayerIndex));
            }
        }
    }

    /// <summary>
    /// Describes one packed decal: where it sits in the atlas, which atlas layer holds it, and its
    /// unrotated size in tiles. Only Rot0Size is hashed.
    /// </summary>
    [ReflectivePortableHashing(Explicit = true),
        SuppressMessage("ReflectiveSerializationExplicitInfo", "", Justification = "")]
    internal struct RoofDecalInfo
    {
        public Rect UVRect;
        [PortableHash] public IntVector2 Rot0Size;
        public int SubLayerIndex;

        public RoofDecalInfo(Rect uvRect, IntVector2 rot0Size, int subLayerIndex)
        {
            UVRect = uvRect;
            Rot0Size = rot0Size;
            SubLayerIndex = subLayerIndex;
        }

        /// <summary>
        /// Whether the decal can be painted with a brush (dragged over tiles): it covers one tile.
        /// </summary>
        public readonly bool IsBrushCompatible => Rot0Size == IntVector2.One;

        /// <summary>
        /// rot counts quarter turns from 0 to 3, and any other value throws. Odd turns swap the
        /// axes, so a 3x1 decal at rot 1 or 3 is 1x3. The default branch cannot be reached after
        /// the range check.
        /// </summary>
        public readonly IntVector2 GetSize(int rot)
        {
            if (rot < 0 || rot >= 4) throw new ArgumentOutOfRangeException(nameof(rot));

            return Mathx.Abs(rot % 2) switch
            {
                0 => Rot0Size,
                1 => new IntVector2(Rot0Size.Y, Rot0Size.X),
                _ => throw new Exception("Internal error."),
            };
        }
    }
}
