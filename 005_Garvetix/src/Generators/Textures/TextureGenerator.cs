/*
 * Renders a procedural texture from a stack of layers. A colour buffer of the requested size is
 * cleared to BaseColor and a byte mask is cleared to zero, then each enabled, non-null layer draws
 * into both in turn. The result is optionally mip-mapped, compressed and handed to
 * App.Graphics.Textures with the chosen sample mode. The serialization and editing attributes mark
 * which members are stored as object text and shown in the editor.
 */
using System.Collections.Generic;
using System.Threading;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;

namespace Garvetix.Generators.Textures {

    [ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true)]
    class TextureGenerator {

        [Serialize(Optional = true), Editable]
        public TextureSampleMode SampleMode { get; set; } = App.Graphics.Textures.DefaultSampleMode;

        [Serialize(Optional = true), Editable]
        public IntColor BaseColor { get; set; } = IntColor.Black;

        /// <summary>
        /// With no setter the list object is never replaced, and a new generator starts with one
        /// PerlinTextureLayer.
        /// </summary>
        [Serialize(ReadContentOnly = true), Editable(ElementsPolymorphic = true)]
        public List<TextureLayer> Layers { get; } = new List<TextureLayer>() {
            new PerlinTextureLayer(),
        };

        /// <summary>
        /// Builds the texture by clearing to BaseColor and then applying each enabled layer in list
        /// order, so later layers blend over earlier ones; layers built on height maps read them
        /// from <paramref name="heightmaps"/> by name. Returns null instead of a texture whenever
        /// cancellation is seen between stages.
        /// </summary>
        public Texture Generate(IntVector2 size, uint seed,
            CancellationToken cancellationToken = default, bool multithreaded = true,
            int mipCount = 1, CompressionFormat compression = CompressionFormat.NoCompression, PerformanceMode perfMode = PerformanceMode.Static,
            IDictionary<string, Fast2DArray<float>> heightmaps = null)
        {
            // Both buffers are disposed on every exit, including the early null returns; only the
            // created Texture leaves the method.
            using (TextureData td = new TextureData(size, 1, TextureFormat.Color32888))
            using (UnmanagedFast2DArray<byte> clippingMask = new UnmanagedFast2DArray<byte>(size.X, size.Y)) {
                td.Clear(BaseColor);
                // With the mask at zero, a layer set to ReadClippingMask draws nothing until an
                // earlier layer writes the mask.
                clippingMask.Clear();
                if (cancellationToken.IsCancellationRequested) {
                    return null;
                }
                foreach (TextureLayer layer in Layers) {
                    // Null and disabled entries are skipped, but cancellation is still checked
                    // after each one.
                    if (layer != null && layer.Enabled) {
                        layer.ApplyTo(td, clippingMask, seed, cancellationToken, multithreaded, heightmaps);
                    }
                    if (cancellationToken.IsCancellationRequested) {
                        return null;
                    }
                }
                // The default of 1 skips mipmap creation; any other count is passed on as given.
                if (mipCount != 1) {
                    td.CreateMipmaps(mipCount, linearLightSpace: true, sRGB: false);
                }
                if (cancellationToken.IsCancellationRequested) {
                    return null;
                }
                td.Compress(compression);
                if (cancellationToken.IsCancellationRequested) {
                    return null;
                }
                Texture texture = App.Graphics.Textures.Create(td, SampleMode, performanceMode: perfMode);
                return texture;
            }
        }
    }

}
