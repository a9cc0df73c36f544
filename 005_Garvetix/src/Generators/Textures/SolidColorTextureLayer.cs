/*
 * Passes Color.White for every pixel to ApplyColor, so the layer's whole effect comes from what
 * ApplyColor does with the clipping mask and the layer's blend settings.
 */
namespace Garvetix.Generators.Textures;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SolidColor")]
[ReflectiveEditing(Explicit = true)]
class SolidColorTextureLayer : TextureLayer
{
	/// <summary>
	/// The seed and heightmaps are ignored. Rows go through Parallel.For or a sequential loop that
	/// stops after the row during which cancellation was requested.
	/// </summary>
	public override void ApplyTo(TextureData td, UnmanagedFast2DArray<byte> clippingMask, uint seed, CancellationToken cancellationToken, bool multiThreaded, IDictionary<string, Fast2DArray<float>>? heightmaps = null)
	{
		if (td is null) throw new ArgumentNullException(nameof(td));
		if (clippingMask is null) throw new ArgumentNullException(nameof(clippingMask));

		void ApplyY(int y)
		{
			for (var x = 0; x < td.PixelSize.X; x++)
			{
				this.ApplyColor(Color.White, td, clippingMask, x, y);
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
