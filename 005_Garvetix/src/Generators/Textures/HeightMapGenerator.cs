/*
 * Produces a float heightmap by filling it with BaseValue and then running each enabled layer over
 * it in list order. The layers work in place on one array, so each sees the result of the ones
 * before it, and all receive the same seed. Cancellation is checked between stages and yields a
 * null result.
 */
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Performance;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garvetix.Generators.Textures
{
    [ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true)]
    internal class HeightMapGenerator
    {
        [Serialize(Optional = true), Editable(MultiLine = false)]
        public string Name { get; set; } = "";

        [Serialize(Optional = true), Editable]
        public float BaseValue { get; set; } = 0;

        [Serialize(Optional = true), Editable]
        public bool Enabled { get; set; } = true;

        [Serialize(ReadContentOnly = true), Editable(ElementsPolymorphic = true)]
        public List<HeightMapLayer> Layers { get; } = new List<HeightMapLayer>();

        public override string ToString()
        {
            if (string.IsNullOrWhiteSpace(Name))
                return GetType().Name;

            return Name;
        }

        /// <summary>
        /// Non-cancellable version.
        /// </summary>
        public Fast2DArray<float> Generate(IntVector2 size, uint seed, bool multiThreaded = true)
        {
            // A default token is never canceled, so this overload never returns null for
            // cancellation.
            return Generate(size, seed, default, multiThreaded);
        }

        /// <summary>
        /// Cancellable version.
        /// </summary>
        /// <returns>A heightmap of the given size, or null if the operation was canceled.</returns>
        public Fast2DArray<float> Generate(IntVector2 size, uint seed, CancellationToken cancellationToken, bool multiThreaded = true)
        {
            Fast2DArray<float> ret = new Fast2DArray<float>(size.X, size.Y);

            // Skipped for a base of 0, which relies on the newly allocated array holding zeros.
            if (!BaseValue.Equals(0))
            {
                if (multiThreaded)
                {
                    ParallelOptions opts = new ParallelOptions();
                    opts.CancellationToken = cancellationToken;
                    // If the token is canceled during the fill, Parallel.For throws
                    // OperationCanceledException instead of this method returning null.
                    _ = Parallel.For(0, size.Y, opts, (y) => fill(y));
                }
                else
                {
                    for (int y = 0; y < size.Y; y++)
                    {
                        fill(y);

                        if (cancellationToken.IsCancellationRequested)
                            return null;
                    }
                }
            }

            void fill(int y)
            {
                for (int x = 0; x < size.X; x++)
                {
                    ret[x, y] = BaseValue;
                }
            }

            if (cancellationToken.IsCancellationRequested)
                return null;

            // Each layer modifies the shared array in turn, so reordering Layers can change the
            // result.
            for (int l = 0; l < Layers.Count; l++)
            {
                HeightMapLayer layer = Layers[l];
                // Null entries and disabled layers are skipped, but cancellation is still checked
                // after them.
                if (layer != null && layer.Enabled)
                {
                    layer.ApplyTo(ret, seed, cancellationToken, multiThreaded);
                }

                if (cancellationToken.IsCancellationRequested)
                    return null;
            }

            return ret;
        }
    }
}
