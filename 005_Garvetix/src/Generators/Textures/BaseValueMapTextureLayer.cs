/*
 * Colors a texture by computing a scalar per pixel in a derived class and mapping it through an
 * editable color gradient. ApplyTo first samples the gradient into a fixed table of 1024 colors
 * spanning the first to the last stop position. It then looks up each pixel's value in that table,
 * row by row, either in parallel or in sequence. GetRampColor evaluates the gradient exactly with
 * off, RGB or HSV interpolation and needs Colors sorted by Position, which the editor hook
 * restores.
 */
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Quick;
using Halfling.Performance;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace Garvetix.Generators.Textures
{
    [ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true)]
    internal abstract class BaseValueMapTextureLayer<TCustomData> : TextureLayer, IEditable
    {
        protected BaseValueMapTextureLayer()
        { }

        /// <summary>
        /// Used by the serializer; members are filled reflectively from the reader.
        /// </summary>
        [GenericConstructor]
        protected BaseValueMapTextureLayer(GenericSerialReader reader, ProgressTracker pt)
        {
            reader.ReflectiveRead(this, false, pt);
        }

        /// <summary>
        /// Selects how GetRampColor blends between the two stops around a value.
        /// </summary>
        public enum InterpolateMode
        {
            Off,
            Rgb,
            Hsv
        }

        [ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true)]
        public struct ColorPoint : IComparable<ColorPoint>, IEditable
        {
            public ColorPoint(Color color, float pos)
            {
                Color = color;
                Position = pos;
            }

            [Serialize, Editable]
            public Color Color;

            [Serialize, Editable]
            public float Position;

            public int CompareTo(ColorPoint other)
            {
                return Position.CompareTo(other.Position);
            }

            EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef, MemberInfo member, string curPath, EditorFlags flags)
            {
                return EditorFormFactor.TableRow;
            }

            object IEditable.OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo member, string curPath, EditorFlags flags)
            {
                return ef.OnEditorGui(gui, GetType(), member, this, curPath, flags, makeForm: true);
            }
        }

        // Default gradient
        [Serialize(ReadContentOnly = true), Editable]
        public List<ColorPoint> Colors
        {
            get;
        } = new List<ColorPoint>()
        {
            new ColorPoint(Color.Black, -1),
            new ColorPoint(Color.White, 1),
        };

        [Serialize(Optional = true), Editable]
        public InterpolateMode Interpolate = InterpolateMode.Rgb;

        protected abstract float GetValue(int x, int y, IntVector2 textureSize, uint seed, TCustomData customData);

        /// <summary>
        /// The size of the lookup table; pixel values are quantized to this many steps across the
        /// ramp's range.
        /// </summary>
        private const int PRECOMPUTED_RAMP_COLORS = 1024;

        public sealed override void ApplyTo(
            TextureData td,
            UnmanagedFast2DArray<byte> clippingMask,
            uint seed,
            System.Threading.CancellationToken cancellationToken,
            bool multiThreaded,
            IDictionary<string, Fast2DArray<float>> heightmaps = null)
        {
            if (td == null)
                throw new ArgumentNullException(nameof(td));

            if (clippingMask == null)
                throw new ArgumentNullException(nameof(clippingMask));

            // Precomputing calls GetRampColor 1024 times per apply instead of once per pixel;
            // entry i holds the color at first + (last - first) * i / 1023.
            Color[] rampColors = new Color[PRECOMPUTED_RAMP_COLORS];
            // The range is taken from the first and last stops, so it is only correct when Colors
            // is sorted.
            Range<float> rampValueRange = new Range<float>(Colors[0].Position, Colors[Colors.Count - 1].Position);

            for (int i = 0; i < PRECOMPUTED_RAMP_COLORS; i++)
            {
                float pos = Mathx.InverseLerp(0, PRECOMPUTED_RAMP_COLORS - 1, i);
                float rampValue = Mathx.Lerp(rampValueRange, pos);
                rampColors[i] = GetRampColor(rampValue);
            }

            // Fetched once and shared by all rows, so GetValue must tolerate concurrent calls when
            // multiThreaded is set.
            var customData = GetCustomData(heightmaps);

            if (multiThreaded)
            {
                ParallelOptions opts = new ParallelOptions();
                opts.CancellationToken = cancellationToken;

                // Parallel.For signals cancellation by throwing OperationCanceledException; the
                // sequential loop simply stops.
                _ = Parallel.For(0, td.PixelSize.Y, opts, (y) => projectPixelsFlat(y));
            }
            else
            {
                for (int y = 0; y < td.PixelSize.Y; y++)
                {
                    projectPixelsFlat(y);

                    if (cancellationToken.IsCancellationRequested)
                        break;
                }
            }

            void projectPixelsFlat(int y)
            {
                for (int x = 0; x < td.PixelSize.X; x++)
                {
                    float val = GetValue(x, y, td.PixelSize, seed, customData);

                    // Maps the value to a table index and clamps it, so values past either end use
                    // the end colors. Example with the default -1..1 range: 0 gives 0.5 * 1024 =
                    // 512, and 1 gives 1024, which is clamped to 1023.
                    int rampColor = (int)(Mathx.InverseLerp(rampValueRange, val) * PRECOMPUTED_RAMP_COLORS);
                    rampColor = Mathx.Clamp(rampColor, 0, PRECOMPUTED_RAMP_COLORS - 1);

                    Color newColor = rampColors[rampColor];
                    ApplyColor(newColor, td, clippingMask, x, y);
                }
            }
        }

        protected virtual TCustomData GetCustomData(IDictionary<string, Fast2DArray<float>> heightmaps = null)
        {
            return default;
        }

        /// <summary>
        /// Exact gradient lookup used to fill the table: it returns Color.Zero for an empty list,
        /// the end colors outside the stop range, and a blend of the two surrounding stops inside
        /// it.
        /// </summary>
        protected Color GetRampColor(float value)
        {
            if (Colors.Count == 0)
                return Color.Zero;

            // First check edge cases
            if (value <= Colors[0].Position)
                return Colors[0].Color;

            if (value >= Colors[Colors.Count - 1].Position)
                return Colors[Colors.Count - 1].Color;

            // Find the stop below it and above it
            for (int i = Colors.Count - 1; i >= 0; i--)
            {
                ColorPoint posColor = Colors[i];
                if (value >= posColor.Position)
                {
                    switch (Interpolate)
                    {
                        case InterpolateMode.Off:
                            // Immediately change to next color skipping transition
                            return posColor.Color;

                        case InterpolateMode.Rgb:
                            {
                                ColorPoint upperPosColor = Colors[i + 1];
                                float pos = Mathx.InverseLerp(posColor.Position, upperPosColor.Position, value);
                                return Color.Lerp(posColor.Color, upperPosColor.Color, pos);
                            }

                        // Uses the same stop fraction as Rgb, but blends in HSV space with alpha
                        // through Color.LerpHSVA.
                        case InterpolateMode.Hsv:
                            {
                                ColorPoint upperPosColor = Colors[i + 1];
                                float pos = Mathx.InverseLerp(posColor.Position, upperPosColor.Position, value);
                                return Color.LerpHSVA(posColor.Color, upperPosColor.Color, pos);
                            }

                        default:
                            throw new NotSupportedException($"Unknown interpolate mode '{Interpolate}'.");
                    }
                }
            }

            // Reached when no stop is at or below value, for example with unsorted stops or a NaN
            // value.
            throw new InvalidOperationException("Colors were out of order.");
        }

        /// <summary>
        /// Sorts Colors only while the left button is up in the PostScene phase, which keeps the
        /// order that both GetRampColor and ApplyTo's range depend on.
        /// </summary>
        object IEditable.OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo member, string curPath, EditorFlags flags)
        {
            ef.OnEditorGui(gui, GetType(), member, this, curPath, flags, makeForm: true);

            // Sort every once-in-a-while to allow editing the color ramp table.
            if (!App.Mouse.LeftButton && gui.Phase == QuickGuiPhase.PostScene)
                Colors.Sort();

            return this;
        }

        EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef, MemberInfo member, string curPath, EditorFlags flags)
        {
            return EditorFormFactor.Block;
        }
    }
}
