using Halfling.Developer.Editing;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Threading;
using Halfling;

#nullable enable
namespace Garvetix.Generators.Textures {

    /// <summary>
    /// This is the base for all layers. The serialized type name selects the subclass, and the
    /// editor can create any subclass.
    /// </summary>
    [ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true)]
    [SerialBaseType(Explicit = true, ValueFieldName = "")]
    [EditorInstantiateSubclasses()]
    abstract class TextureLayer {

        [Serialize(Optional = true), Editable(MultiLine = false)]
        public string Name { get; set; } = "";

        [Serialize(Optional = true), Editable()]
        public bool Enabled { get; set; } = true;

        [Serialize(Optional = true), Editable()]
        public TextureLayerBlendMode BlendMode { get; set; } = TextureLayerBlendMode.Normal;

        /// <summary>
        /// Opacity is limited to the range 0 to 1 in the editor only. The setter itself does not
        /// clamp the value.
        /// </summary>
        [Serialize(Optional = true), Editable(), Ranged(0.0, 1.0, HasSlider = true)]
        public float Opacity { get; set; } = 1;

        [Serialize(Optional = true), Editable()]
        public Color ColorScale { get; set; } = Color.White;

        [Serialize(Optional = true), Editable()]
        public bool ReadClippingMask { get; set; } = false;

        [Serialize(Optional = true), Editable()]
        public bool WriteClippingMask { get; set; } = false;

        [Serialize(Optional = true), Editable()]
        public bool WriteTexture { get; set; } = true;

        /// <summary>
        /// Implementations draw into td and may read or write the shared clipping mask. They are
        /// expected to check cancellationToken and return early when it is set. A layer overrides
        /// this one or the one with the generator's height maps, which calls this one by default.
        /// </summary>
        public virtual void ApplyTo(TextureData td, UnmanagedFast2DArray<byte> clippingMask, uint seed, CancellationToken cancellationToken, bool multithreaded)
        {
            throw new NotSupportedException($"{GetType().Name} overrides neither ApplyTo.");
        }

        /// <summary>
        /// Like the one above, with the height maps the generator was given by name (null when it
        /// has none); layers that build on a height map override this one.
        /// </summary>
        public virtual void ApplyTo(TextureData td, UnmanagedFast2DArray<byte> clippingMask, uint seed, CancellationToken cancellationToken, bool multithreaded, IDictionary<string, Fast2DArray<float>>? heightmaps)
        {
            ApplyTo(td, clippingMask, seed, cancellationToken, multithreaded);
        }

        /// <summary>
        /// Puts one pixel of the layer into td: the colour is scaled by ColorScale, and its alpha
        /// by Opacity; with ReadClippingMask the pixel is drawn only where the mask is set. With
        /// WriteClippingMask the pixel's strength is recorded in the mask (the stronger of the two
        /// is kept); with WriteTexture the colour is blended into td as BlendMode says.
        /// </summary>
        protected void ApplyColor(Color color, TextureData td, UnmanagedFast2DArray<byte> clippingMask, int x, int y)
        {
            if (ReadClippingMask && clippingMask[x, y] == 0)
                return;

            color *= ColorScale;
            float alpha = Mathx.Clamp01(color.A * Opacity);
            if (ReadClippingMask)
                alpha *= clippingMask[x, y] / 255f;

            if (WriteClippingMask)
            {
                byte strength = (byte)Mathx.Round(alpha * 255);
                if (strength > clippingMask[x, y])
                    clippingMask[x, y] = strength;
            }

            if (!WriteTexture || alpha <= 0)
                return;

            Color dst = td[x, y, 0];
            Color src = new Color(color.R, color.G, color.B, 1);
            Color result;
            switch (BlendMode)
            {
                case TextureLayerBlendMode.Add:
                    result = new Color(dst.R + src.R * alpha, dst.G + src.G * alpha, dst.B + src.B * alpha, dst.A);
                    break;
                case TextureLayerBlendMode.Subtract:
                    result = new Color(dst.R - src.R * alpha, dst.G - src.G * alpha, dst.B - src.B * alpha, dst.A);
                    break;
                case TextureLayerBlendMode.Multiply:
                    result = Color.Lerp(dst, new Color(dst.R * src.R, dst.G * src.G, dst.B * src.B, dst.A), alpha);
                    break;
                case TextureLayerBlendMode.Replace:
                    // The pixel becomes the layer's colour, coverage and all.
                    result = new Color(color.R, color.G, color.B, alpha);
                    break;
                case TextureLayerBlendMode.Min:
                    result = Color.Lerp(dst, new Color(MathF.Min(dst.R, src.R), MathF.Min(dst.G, src.G), MathF.Min(dst.B, src.B), dst.A), alpha);
                    break;
                case TextureLayerBlendMode.Max:
                    result = Color.Lerp(dst, new Color(MathF.Max(dst.R, src.R), MathF.Max(dst.G, src.G), MathF.Max(dst.B, src.B), dst.A), alpha);
                    break;
                default:
                    // Over: the colour covers by its alpha, and the coverage adds to the pixel's.
                    result = new Color(
                        Mathx.Lerp(dst.R, src.R, alpha),
                        Mathx.Lerp(dst.G, src.G, alpha),
                        Mathx.Lerp(dst.B, src.B, alpha),
                        dst.A + alpha * (1 - dst.A));
                    break;
            }
            td[x, y, 0] = (IntColor)result.ClampToNormal();
        }

        /// <summary>
        /// Falls back to the subclass type name when Name is null or empty, so an unnamed layer
        /// still has a readable label.
        /// </summary>
        public override string ToString() {
            if (string.IsNullOrEmpty(Name)) {
                return this.GetType().Name;
            } else {
                return Name;
            }
        }
    }
}
