/*
 * Warps a texture by moving each pixel's read position with two Perlin noise fields. The colours
 * of an unwarped clone are bilinearly interpolated at that position. The clone is disposed when
 * ApplyTo returns. Each row writes only its own pixels through ApplyColor with the clipping mask,
 * so rows can run under Parallel.For or in a cancellable loop.
 */
namespace Garvetix.Generators.Textures;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Generation;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;
using static Halfling.Mathx;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "PerlinDistortion")]
[ReflectiveEditing(Explicit = true)]
class PerlinDistortionTextureLayer : TextureLayer
{
	[Serialize(ReadContentOnly = true)]
	[Editable]
	public PerlinNoise2D PerlinNoise { get; } = new()
	{
		GridSize = new Vector2(4, 4),
	};

	[Serialize(Optional = true)]
	[Editable]
	public float Distortion = 0.25f;

	[Serialize(Optional = true, ReadContentOnly = true)]
	[Editable]
	public PerlinNoiseEdgeEffects EdgeEffects { get; } = new();

	/// <summary>
	/// When set, reads past an edge come from the opposite side through Mathx.Wrap and modulo;
	/// otherwise indices are clamped to the edge pixels.
	/// </summary>
	[Serialize(Optional = true)]
	[Editable]
	public bool Wrap = false;

	public PerlinDistortionTextureLayer()
	{
		this.BlendMode = TextureLayerBlendMode.Replace;
	}

	public override void ApplyTo(TextureData td, UnmanagedFast2DArray<byte> clippingMask, uint seed, CancellationToken cancellationToken, bool multiThreaded, IDictionary<string, Fast2DArray<float>>? heightmaps = null)
	{
		if (td is null) throw new ArgumentNullException(nameof(td));
		if (clippingMask is null) throw new ArgumentNullException(nameof(clippingMask));

		using var copy = td.Clone();

		void ApplyY(int y)
		{
			var v = (float)y / td.PixelSize.Y;
			for (var x = 0; x < td.PixelSize.X; x++)
			{
				var u = (float)x / td.PixelSize.X;

				var distortedU = u + this.Distortion * this.PerlinNoise.GetValue(u, v, seed);
				// The complemented seed gives the V offset a separate noise field from the U
				// offset.
				var distortedV = v + this.Distortion * this.PerlinNoise.GetValue(u, v, ~seed);
				this.EdgeEffects.ModifyValue(ref distortedU, u, v);
				this.EdgeEffects.ModifyValue(ref distortedV, u, v);

				var xx = distortedU * copy.PixelSize.X;
				var yy = distortedV * copy.PixelSize.Y;

				var x0 = Mathx.Floor(xx);
				var y0 = Mathx.Floor(yy);
				int x1, y1, x2, y2;

				if (this.Wrap)
				{
					x1 = Mathx.Wrap((int)x0, copy.PixelSize.X);
					y1 = Mathx.Wrap((int)y0, copy.PixelSize.Y);
					x2 = (x1 + 1) % copy.PixelSize.X;
					y2 = (y1 + 1) % copy.PixelSize.Y;
				}
				else
				{
					// x2 and y2 are clamped too, so in the last column both neighbours are the
					// same pixel and the fractional weight changes nothing.
					x1 = Mathx.Clamp((int)x0, 0, copy.PixelSize.X - 1);
					y1 = Mathx.Clamp((int)y0, 0, copy.PixelSize.Y - 1);
					x2 = Mathx.Clamp(x1 + 1, 0, copy.PixelSize.X - 1);
					y2 = Mathx.Clamp(y1 + 1, 0, copy.PixelSize.Y - 1);
				}

				// Only the clone's entries at third index 0 are read.
				var color = IntColor.Lerp(
					IntColor.Lerp(copy[x1, y1, 0], copy[x2, y1, 0], xx - x0),
					IntColor.Lerp(copy[x1, y2, 0], copy[x2, y2, 0], xx - x0),
					yy - y0);

				this.ApplyColor((Color)color, td, clippingMask, x, y);
			}
		}

		if (multiThreaded)
		{
			Parallel.For(0, td.PixelSize.Y, new ParallelOptions { CancellationToken = cancellationToken }, ApplyY);
		}
		else
		{
			for (var y = 0; y < td.PixelSize.Y; y++)
			{
				ApplyY(y);
				if (cancellationToken.IsCancellationRequested) return;
			}
		}
	}
}
