/*
 * Scatters a random number of decals over a float heightmap, choosing each location by rejection
 * sampling against Perlin noise that is reshaped by edge effects and a probability ramp. ApplyTo
 * draws the decal count, asks GetDecalLoc for each location and passes any location it finds to
 * ApplyDecal, while derived classes supply GetDecal and GetDecalHeight. One FastRand, seeded from
 * the caller's seed and Seed, is passed through the whole run. The editor hook re-sorts
 * Probabilities, because GetRampProbability needs them in ascending Position order.
 */
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Generation;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.Performance;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace Garvetix.Generators.Textures
{
    [ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true)]
    internal abstract partial class BaseDecalsHeightMapLayer<TDecal> : HeightMapLayer, IEditable
    {
        protected BaseDecalsHeightMapLayer()
        { }

        /// <summary>
        /// XORed with the generator seed in ApplyTo, so two layers on one generator can draw
        /// different random sequences.
        /// </summary>
        [Serialize(Optional = true), Editable]
        public uint Seed;

        protected abstract TDecal GetDecal(Vector2 loc, Vector2 scale, Fast2DArray<float> heightmap, Rand rand);
        protected abstract float GetDecalHeight(TDecal decal, float decalU, float decalV, Fast2DArray<float> heightmap, int tdX, int tdY, Rand rand);

        [Serialize(Optional = true), Editable]
        public Vector2 MinScale { get; set; }

        [Serialize(Optional = true), Editable]
        public Vector2 MaxScale { get; set; }

        [Serialize(Optional = true, ReadContentOnly = true)]
        [Editable]
        public PerlinNoise2D PerlinNoise { get; } = new PerlinNoise2D() { GridSize = new Vector2(4, 4) };

        [Serialize(Optional = true, ReadContentOnly = true)]
        [Editable]
        public PerlinNoiseEdgeEffects EdgeEffects { get; } = new PerlinNoiseEdgeEffects();

        /// <summary>
        /// The default stops give probability 1 at both -1 and 1, so every sampled point is
        /// accepted.
        /// </summary>
        [Serialize(Optional = true, ReadContentOnly = true)]
        [Editable]
        public List<ProbabilityPoint> Probabilities { get; } =
            new List<ProbabilityPoint>()
            {
                new ProbabilityPoint(1, -1),
                new ProbabilityPoint(1, 1),
            };

        [Serialize(Optional = true), Editable]
        public Range<int> Count { get; set; }

        [Serialize(Optional = true), Editable]
        public int Tries { get; set; } = 100;

        [Serialize(Optional = true), Editable]
        public bool WrapX { get; set; }

        [Serialize(Optional = true), Editable]
        public bool WrapY { get; set; }

        public override void ApplyTo(Fast2DArray<float> heightmap, uint seed, CancellationToken cancellationToken, bool multithreaded)
        {
            FastRand rand = new FastRand(seed ^ Seed);

            // When Min is not below Max, exactly Min decals are attempted; for example, Count 5..2
            // gives 5.
            int count = Count.Min < Count.Max ? rand.Int32(Count) : Count.Min;

            for (int i = 0; i < count; i++)
            {
                IntVector2 heightmapSize = new IntVector2(heightmap.Width, heightmap.Height);

                // Null means every try was rejected; that decal is skipped, so fewer than count
                // decals can be placed.
                Vector2? loc = GetDecalLoc(rand, heightmapSize, seed);
                if (loc != null)
                {
                    ApplyDecal(rand, heightmap, loc.Value);
                }

                // Checked once per decal, so decals that were already applied stay in the
                // heightmap.
                if (cancellationToken.IsCancellationRequested)
                    return;
            }
        }

        protected virtual Vector2? GetDecalLoc(Rand rand, IntVector2 heightmapSize, uint seed)
        {
            for (int t = 0; t < Tries; t++)
            {
                Vector2 loc;
                loc.X = rand.Single(0, heightmapSize.X);
                loc.Y = rand.Single(0, heightmapSize.Y);

                // Discards a point on the far edge so the normalized coordinates stay below 1.
                if (loc.X < heightmapSize.X && loc.Y < heightmapSize.Y)
                {
                    float norX = loc.X / heightmapSize.X;
                    float norY = loc.Y / heightmapSize.Y;
                    // Sampled with the unmixed seed, so Seed moves the candidate points but not
                    // the density pattern.
                    float noiseVal = PerlinNoise.GetValue(norX, norY, seed);
                    EdgeEffects.ModifyValue(ref noiseVal, norX, norY);
                    float probability = GetRampProbability(noiseVal);
                    // A probability of 1 or more accepts without a draw, so such points consume
                    // one fewer random value.
                    if (probability >= 1 || rand.Single() < probability)
                    {
                        return loc;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Clamps to the end stops outside their positions and interpolates linearly between the
        /// two surrounding stops inside. Example with stops (probability 0 at -1) and (1 at 1):
        /// value 0 gives InverseLerp 0.5, so the probability is 0.5.
        /// </summary>
        protected virtual float GetRampProbability(float value)
        {
            if (Probabilities == null || Probabilities.Count == 0)
                return 1; // Full chance

            // First check edge cases
            float first = Probabilities[0].Position;
            if (value <= first)
                return Probabilities[0].Probability;

            if (value >= Probabilities[Probabilities.Count - 1].Position)
                return Probabilities[Probabilities.Count - 1].Probability;

            // Find the stop below it and above it
            for (int i = Probabilities.Count - 1; i >= 0; i--)
            {
                ProbabilityPoint posStop = Probabilities[i];
                if (value >= posStop.Position)
                {
                    ProbabilityPoint upperPosStop = Probabilities[i + 1];

                    float pos = Mathx.InverseLerp(posStop.Position, upperPosStop.Position, value);
                    return Mathx.Lerp(posStop.Probability, upperPosStop.Probability, pos);
                }
            }

            // Reached when no stop is at or below value, for example with unsorted stops or a NaN
            // value.
            throw new InvalidOperationException("Probabilities were out of order.");
        }

        [ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true)]
        public struct ProbabilityPoint : IComparable<ProbabilityPoint>, IEditable
        {
            /// <summary>
            /// The argument order is probability first, then position.
            /// </summary>
            public ProbabilityPoint(float probability, float pos)
            {
                Probability = probability;
                Position = pos;
            }

            [Serialize, Editable]
            public float Probability;

            [Serialize, Editable]
            public float Position;

            /// <summary>
            /// Orders by Position only, which is the key List.Sort uses in the editor hook.
            /// </summary>
            public int CompareTo(ProbabilityPoint other)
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

        EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef, MemberInfo member, string curPath, EditorFlags flags)
        {
            return EditorFormFactor.Block;
        }

        /// <summary>
        /// Sorting waits until the left button is up in the PostScene phase, so rows are not
        /// reordered mid-edit.
        /// </summary>
        object IEditable.OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo member, string curPath, EditorFlags flags)
        {
            ef.OnEditorGui(gui, GetType(), member, this, curPath, flags, makeForm: true);

            // Sort every once-in-a-while to allow editing the probability ramp table.
            if (!App.Mouse.LeftButton && gui.Phase == QuickGuiPhase.PostScene)
                Probabilities.Sort();

            return this;
        }
    }
}
