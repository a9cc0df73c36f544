/*
 * Rewrites a float heightmap in place, cell by cell, through a set of serializable, editor-visible
 * layers. The Perlin, distortion and remap layers compute a candidate height for each cell they
 * visit in ApplyTo. The swirl layer instead hands decal rects and per-cell heights to its decal
 * base class. Every candidate goes through the shared ApplyValue, which scales it, combines it
 * with the current height by BlendMode and fades the result by opacity. Rows run either under
 * Parallel.For or in a plain loop that stops after the row in which cancellation is seen.
 */
namespace Garvetix.Generators.Textures;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Generation;
using Halfling.Performance;
using Halfling.Serialization;
using static Halfling.Mathx;

[ReflectiveSerialization(Explicit = true)]
[SerialBaseType(Explicit = true, ValueFieldName = "")]
[ReflectiveEditing(Explicit = true)]
[EditorInstantiateSubclasses]
abstract class HeightMapLayer
{
	[Serialize(Optional = true)]
	[Editable(MultiLine = false)]
	public string Name { get; set; } = "";

	[Serialize(Optional = true)]
	[Editable]
	public bool Enabled { get; set; } = true;

	[Serialize(Optional = true)]
	[Editable]
	[Ranged(0, 1, HasSlider = true)]
	public float Opacity { get; set; } = 1f;

	[Serialize(Optional = true)]
	[Editable]
	public float HeightScale { get; set; } = 1f;

	[Serialize(Optional = true)]
	[Editable]
	public HeightMapLayerBlendMode BlendMode { get; set; } = HeightMapLayerBlendMode.Replace;

	[Serialize(Optional = true)]
	[Editable]
	public Range<float> OpacityInRange = (Range<float>)float.MinValue;

	[Serialize(Optional = true)]
	[Editable]
	public Range<float> OpacityOutRange = (Range<float>)float.MaxValue;

	public abstract void ApplyTo(Fast2DArray<float> heightmap, uint seed, CancellationToken cancellationToken, bool multithreaded);

	public override string ToString() => string.IsNullOrEmpty(this.Name) ? this.GetType().Name : this.Name;

	/// <summary>
	/// Blends candidate h into cell (x, y). h is scaled by HeightScale, combined with the old
	/// height by BlendMode, then pulled back toward the old height by the effective opacity. That
	/// opacity is Opacity times a fade-in over OpacityInRange and a fade-out over OpacityOutRange,
	/// both measured on the old height. Example: Add with old 0.4, h 0.2, HeightScale 2 and an
	/// effective opacity of 0.5 gives 0.8, then Lerp(0.4, 0.8, 0.5) = 0.6. Only cell (x, y) is read
	/// and written, so rows can run in parallel.
	/// </summary>
	protected void ApplyValue(float h, Fast2DArray<float> heightmap, int x, int y)
	{
		h *= this.HeightScale;

		var sourceH = heightmap[x, y];
		float destH;
		switch (this.BlendMode)
		{
			case HeightMapLayerBlendMode.Add:
				destH = sourceH + h;
				break;
			case HeightMapLayerBlendMode.Subtract:
				destH = sourceH - h;
				break;
			case HeightMapLayerBlendMode.Multiply:
				destH = sourceH * h;
				break;
			case HeightMapLayerBlendMode.Replace:
				destH = h;
				break;
			case HeightMapLayerBlendMode.Min:
				destH = Mathx.Min(sourceH, h);
				break;
			case HeightMapLayerBlendMode.Max:
				destH = Mathx.Max(sourceH, h);
				break;
			default:
				throw new NotSupportedException($"Unknown heightmap BlendMode '{this.BlendMode}'.");
		}

		var opacity = this.Opacity;
		opacity *= Mathx.InverseLerp(this.OpacityInRange, sourceH);
		opacity *= 1 - Mathx.InverseLerp(this.OpacityOutRange, sourceH);

		destH = Mathx.Lerp(sourceH, destH, opacity);

		heightmap[x, y] = destH;
	}
}

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "PerlinDistortion")]
[ReflectiveEditing(Explicit = true)]
class PerlinDistortionHeightMapLayer : HeightMapLayer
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

	public PerlinDistortionHeightMapLayer()
	{
		this.BlendMode = HeightMapLayerBlendMode.Replace;
	}

	/// <summary>
	/// Moves existing terrain rather than adding to it. Each cell samples the grid at its
	/// normalized (u, v) shifted by Distortion times two Perlin values, blending the four
	/// surrounding cells of a clone. Reading the clone keeps cells rewritten earlier in this pass
	/// from feeding later lookups.
	/// </summary>
	public override void ApplyTo(Fast2DArray<float> heightmap, uint seed, CancellationToken cancellationToken, bool multithreaded)
	{
		if (heightmap is null) throw new ArgumentNullException(nameof(heightmap));

		var copy = heightmap.Clone();

		void ApplyY(int y)
		{
			var v = (float)y / heightmap.Height;
			for (var x = 0; x < heightmap.Width; x++)
			{
				var u = (float)x / heightmap.Width;

				var distortedU = u + this.Distortion * this.PerlinNoise.GetValue(u, v, seed);
				// The complemented seed gives the V offset its own noise field; with the same seed
				// both offsets would be equal and every cell would move along the diagonal.
				var distortedV = v + this.Distortion * this.PerlinNoise.GetValue(u, v, ~seed);
				this.EdgeEffects.ModifyValue(ref distortedU, u, v);
				this.EdgeEffects.ModifyValue(ref distortedV, u, v);

				var xx = distortedU * copy.Width;
				var yy = distortedV * copy.Height;

				var x0 = Mathx.Floor(xx);
				var y0 = Mathx.Floor(yy);
				var x1 = Mathx.Wrap((int)x0, copy.Width);
				var y1 = Mathx.Wrap((int)y0, copy.Height);
				// The second neighbour wraps by modulo, so on a 16-wide grid x1 = 15 pairs with x2
				// = 0. For xx = 10.3 the cells are 10 and 11, with weight 0.3 on cell 11.
				var x2 = (x1 + 1) % copy.Width;
				var y2 = (y1 + 1) % copy.Height;

				var val = Mathx.Lerp(
					Mathx.Lerp(copy[x1, y1], copy[x2, y1], xx - x0),
					Mathx.Lerp(copy[x1, y2], copy[x2, y2], xx - x0),
					yy - y0);

				this.ApplyValue(val, heightmap, x, y);
			}
		}

		// Parallel.For throws OperationCanceledException once the token is cancelled, while the
		// sequential loop returns quietly after the current row. Either way the grid is left
		// partly updated.
		if (multithreaded)
		{
			Parallel.For(0, heightmap.Height, new ParallelOptions { CancellationToken = cancellationToken }, ApplyY);
		}
		else
		{
			for (var y = 0; y < heightmap.Height; y++)
			{
				ApplyY(y);
				if (cancellationToken.IsCancellationRequested) return;
			}
		}
	}
}

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Swirl")]
[ReflectiveEditing(Explicit = true)]
class SwirlHeightMapLayer : BaseDecalsHeightMapLayer<Rect>
{
	/// <summary>
	/// Per-thread snapshot set in ApplyDecal and cleared after it, so GetDecalHeight reads heights
	/// from before the current decal was drawn.
	/// </summary>
	[ThreadStatic]
	private static Fast2DArray<float>? s_copiedHeightmap;

	[Serialize(Optional = true)]
	[Editable]
	public float SwirlAmount { get; set; } = 0f;

	[Serialize(Optional = true)]
	[Editable]
	public float SwirlExponent { get; set; } = 1f;

	public SwirlHeightMapLayer()
	{
		this.BlendMode = HeightMapLayerBlendMode.Replace;
	}

	/// <summary>
	/// A swirl is just its rect: centred on the location, sized by the drawn scale.
	/// </summary>
	protected override Rect GetDecal(Vector2 loc, Vector2 scale, Fast2DArray<float> heightmap, Halfling.Random.Rand rand)
	{
		return new Rect(loc - scale / 2, scale);
	}

	/// <summary>
	/// As the texture swirl: inside the rect's circle a cell takes the snapshot's height from its
	/// place turned about the centre, by SwirlAmount radians times (1 - distance) ^ SwirlExponent;
	/// outside it keeps its height.
	/// </summary>
	protected override float GetDecalHeight(Rect decal, float decalU, float decalV, Fast2DArray<float> heightmap, int tdX, int tdY, Halfling.Random.Rand rand)
	{
		// With no snapshot on the current thread, the live heightmap is read instead.
		var source = s_copiedHeightmap ?? heightmap;
		var offset = new Vector2((decalU - 0.5f) * decal.Width, (decalV - 0.5f) * decal.Height);
		var dist = new Vector2(decalU - 0.5f, decalV - 0.5f).Length * 2;
		// dist reaches 1 on the circle inscribed in the decal's unit square, so corner cells
		// return their own unchanged height.
		if (dist >= 1)
			return source[tdX, tdY];

		// For decalU = 0.75 and decalV = 0.5, dist = 0.5; with SwirlAmount 2 and SwirlExponent 1
		// the angle is 1 radian. At the centre the angle is the full SwirlAmount, and it falls to
		// 0 at the circle's edge.
		var angle = this.SwirlAmount * Mathx.Pow(1 - dist, this.SwirlExponent);
		var from = decal.Center + offset.RotateAroundOrigin(angle);
		var x = Mathx.Wrap((int)Mathx.Floor(from.X), heightmap.Width);
		var y = Mathx.Wrap((int)Mathx.Floor(from.Y), heightmap.Height);
		return source[x, y];
	}

	protected override void ApplyDecal(Halfling.Random.Rand rand, Fast2DArray<float> heightmap, Vector2 loc)
	{
		// The snapshot must exist before base.ApplyDecal runs; since it is taken per decal, a
		// later decal swirls terrain that already includes earlier decals.
		s_copiedHeightmap = heightmap.Clone();

		base.ApplyDecal(rand, heightmap, loc);

		s_copiedHeightmap = null;
	}
}

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Perlin")]
[ReflectiveEditing(Explicit = true)]
class PerlinHeightMapLayer : HeightMapLayer
{
	[Serialize(ReadContentOnly = true)]
	[Editable]
	public PerlinNoise2D PerlinNoise { get; } = new()
	{
		GridSize = new Vector2(4, 4),
	};

	[Serialize(Optional = true, ReadContentOnly = true)]
	[Editable]
	public PerlinNoiseEdgeEffects EdgeEffects { get; } = new();

	/// <summary>
	/// Writes each cell's Perlin value, after EdgeEffects, through ApplyValue. No clone is needed
	/// because no neighbour is read.
	/// </summary>
	public override void ApplyTo(Fast2DArray<float> heightmap, uint seed, CancellationToken cancellationToken, bool multithreaded)
	{
		if (heightmap is null) throw new ArgumentNullException(nameof(heightmap));

		void ApplyY(int y)
		{
			var v = (float)y / heightmap.Height;
			for (var x = 0; x < heightmap.Width; x++)
			{
				var u = (float)x / heightmap.Width;

				var val = this.PerlinNoise.GetValue(u, v, seed);
				this.EdgeEffects.ModifyValue(ref val, u, v);

				this.ApplyValue(val, heightmap, x, y);
			}
		}

		if (multithreaded)
		{
			Parallel.For(0, heightmap.Height, new ParallelOptions { CancellationToken = cancellationToken }, ApplyY);
		}
		else
		{
			for (var y = 0; y < heightmap.Height; y++)
			{
				ApplyY(y);
				if (cancellationToken.IsCancellationRequested) return;
			}
		}
	}
}

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "RemapRange")]
[ReflectiveEditing(Explicit = true)]
class RemapRangeHeightMapLayer : HeightMapLayer
{
	public RemapRangeHeightMapLayer()
	{
		this.BlendMode = HeightMapLayerBlendMode.Replace;
	}

	[Serialize(Optional = true)]
	[Editable]
	public bool ClampInputValue;

	[Serialize(Optional = true)]
	[Editable]
	public bool ClampOutputValue;

	[Serialize(Optional = true)]
	[Editable]
	public bool IgnoreOutsideInputRange;

	[Serialize(Optional = true)]
	[Editable]
	public Range<float> InputRange = new Range<float>(0, 1);

	[Serialize(Optional = true)]
	[Editable]
	public Range<float> OutputRange = new Range<float>(0, 1);

	/// <summary>
	/// Maps each height linearly from InputRange onto OutputRange. With InputRange (0, 2) and
	/// OutputRange (10, 20), a height of 1 becomes 15. Unclamped, 3 becomes 25; ClampInputValue
	/// caps the input fraction, giving 20.
	/// </summary>
	public override void ApplyTo(Fast2DArray<float> heightmap, uint seed, CancellationToken cancellationToken, bool multithreaded)
	{
		if (heightmap is null) throw new ArgumentNullException(nameof(heightmap));

		void ApplyY(int y)
		{
			for (var x = 0; x < heightmap.Width; x++)
			{
				var h = heightmap[x, y];

				// Skipped cells never reach ApplyValue, so they keep their height whatever the
				// clamp flags say.
				if (this.IgnoreOutsideInputRange && (h < this.InputRange.Min || h > this.InputRange.Max))
					continue;

				var localH = this.ClampInputValue ? Mathx.InverseLerp(this.InputRange, h) : Mathx.UnclampedInverseLerp(this.InputRange, h);
				h = this.ClampOutputValue ? Mathx.Lerp(this.OutputRange, localH) : Mathx.UnclampedLerp(this.OutputRange, localH);

				this.ApplyValue(h, heightmap, x, y);
			}
		}

		if (multithreaded)
		{
			Parallel.For(0, heightmap.Height, new ParallelOptions { CancellationToken = cancellationToken }, ApplyY);
		}
		else
		{
			for (var y = 0; y < heightmap.Height; y++)
			{
				ApplyY(y);
				if (cancellationToken.IsCancellationRequested) return;
			}
		}
	}
}
