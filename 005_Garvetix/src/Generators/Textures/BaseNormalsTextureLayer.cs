/*
 * Builds a normal map from a height function that derived classes supply, writing one color per
 * texture pixel. Each pixel's normal comes from central differences of its four neighbours, and
 * rows run either in parallel or in sequence with a cancellation check after each row.
 */
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garvetix.Generators.Textures
{
    [ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true)]
    internal abstract class BaseNormalsTextureLayer<TCustomData> : TextureLayer
    {
        protected BaseNormalsTextureLayer()
        { }

        [Serialize(Optional = true), Editable]
        public float HeightFactor { get; set; } = 1;

        protected abstract float GetHeight(int x, int y, IntVector2 textureSize, uint seed, TCustomData customData);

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

            // Computed once and shared by every row, including rows that run concurrently, so the
            // custom data and GetHeight must tolerate parallel calls.
            TCustomData customData = GetCustomData(heightmaps);

            if (multiThreaded)
            {
                ParallelOptions opts = new ParallelOptions();
                opts.CancellationToken = cancellationToken;

                // Parallel.For reports cancellation by throwing OperationCanceledException, while
                // the sequential loop simply stops.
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
                // Neighbour indices go through Mathx.Wrap with the texture dimension, so border
                // pixels get wrapped indices instead of -1 or the size itself.
                int yMinus1 = Mathx.Wrap(y - 1, td.PixelSize.Y);
                int yPlus1 = Mathx.Wrap(y + 1, td.PixelSize.Y);

                for (int x = 0; x < td.PixelSize.X; x++)
                {
                    int xMinus1 = Mathx.Wrap(x - 1, td.PixelSize.X);
                    int xPlus1 = Mathx.Wrap(x + 1, td.PixelSize.X);

                    float up = GetHeight(x, yMinus1, td.PixelSize, seed, customData);
                    float down = GetHeight(x, yPlus1, td.PixelSize, seed, customData);
                    float left = GetHeight(xMinus1, y, td.PixelSize, seed, customData);
                    float right = GetHeight(xPlus1, y, td.PixelSize, seed, customData);

                    // The height differences span two pixels, which the Z of 2 matches; on flat
                    // input the normal is (0, 0, 1). HeightFactor scales the slope, so larger
                    // values tilt the normals more.
                    Vector3 normal = new Vector3(
                        (right - left) * HeightFactor,
                        (up - down) * HeightFactor,
                        2).Normalize();

                    // Maps each component from -1..1 to about 0..1; the flat normal (0, 0, 1)
                    // becomes roughly (0.498, 0.498, 0.998).
                    Color color = new Color(
                        (normal.X / 2f) + 127 / 255f,
                        (normal.Y / 2f) + 127 / 255f,
                        (normal.Z / 2f) + 127 / 255f);

                    ApplyColor(color, td, clippingMask, x, y);
                }
            }
        }

        /// <summary>
        /// The default supplies no data; derived layers can override it to read inputs from the
        /// named heightmaps.
        /// </summary>
        protected virtual TCustomData GetCustomData(IDictionary<string, Fast2DArray<float>> heightmaps = null)
        {
            return default;
        }
    }
}
