/*
 * Shifts every pixel's hue, saturation, value and alpha by amounts drawn once per call from the
 * configured ranges, so the whole texture moves by the same offsets. ApplyTo reads layer 0 of each
 * pixel, adjusts it in HSVA space and writes it back through ApplyColor, row by row either in
 * parallel or in sequence.
 */
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Random;
using Halfling.Serialization;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garvetix.Generators.Textures;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ColorShift")]
[ReflectiveEditing(Explicit = true)]
internal class ColorShiftTextureLayer : TextureLayer
{
	#region Lifecycle

	public ColorShiftTextureLayer()
	{
		// Defaults to Replace because each output pixel is computed from the pixel it overwrites.
		BlendMode = TextureLayerBlendMode.Replace;
	}

	#endregion

	#region Override Members

	public override void ApplyTo(TextureData td, UnmanagedFast2DArray<byte> clippingMask,
		uint seed, CancellationToken cancellationToken, bool multithreaded)
	{
		if (td is null)
			throw new ArgumentNullException(nameof(td));
		if (clippingMask is null)
			throw new ArgumentNullException(nameof(clippingMask));

		var rand = new FastRand(seed ^ Seed);
		// Drawn once outside ApplyRow so all rows, including parallel ones, share the same shift.
		var hueShift = rand.Single(HueShift);
		var satShift = rand.Single(SatShift);
		var valShift = rand.Single(ValShift);
		var alphaShift = rand.Single(AlphaShift);

		void ApplyRow(int y)
		{
			for (var x = 0; x < td.PixelSize.X; x++)
			{
				var color = td[x, y, 0].ToColor();
				color.ToHSVA(out var hue, out var sat, out var val, out var alpha);
				// Hue wraps around 360 instead of clamping; for example, 350 plus a shift of 20
				// gives 10.
				hue = Mathx.Wrap(hue + hueShift, 360.0f);
				sat = Mathx.Clamp01(sat + satShift);
				val = Mathx.Clamp01(val + valShift);
				alpha = Mathx.Clamp01(alpha + alphaShift);
				color = Color.FromHSVA(hue, sat, val, alpha);
				ApplyColor(color, td, clippingMask, x, y);
			}
		}

		if (multithreaded)
		{
			// On cancellation Parallel.For throws OperationCanceledException, whereas the
			// sequential path returns quietly after the current row.
			Parallel.For(0, td.PixelSize.Y, new ParallelOptions()
			{
				CancellationToken = cancellationToken
			}, ApplyRow);
		}
		else
		{
			for (var y = 0; y < td.PixelSize.Y; ++y)
			{
				ApplyRow(y);
				if (cancellationToken.IsCancellationRequested)
					return;
			}
		}
	}

	#endregion

	#region Serializable Members

	[Serialize(Optional = true)]
	[Editable]
	public uint Seed;

	[Serialize(Optional = true)]
	[Editable]
	public Range<float> HueShift;

	[Serialize(Optional = true)]
	[Editable]
	public Range<float> SatShift;

	[Serialize(Optional = true)]
	[Editable]
	public Range<float> ValShift;

	[Serialize(Optional = true)]
	[Editable]
	public Range<float> AlphaShift;

	#endregion
}
