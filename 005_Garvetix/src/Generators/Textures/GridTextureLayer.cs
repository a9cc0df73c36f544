/*
 * Draws evenly spaced white grid lines over the texture through ApplyColor, all vertical lines
 * first and then all horizontal ones, checking for cancellation after each line.
 */
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;
using System;
using System.Threading;

namespace Garvetix.Generators.Textures;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Grid")]
[ReflectiveEditing(Explicit = true)]
internal class GridTextureLayer : TextureLayer
{
	#region Override Members

	public override void ApplyTo(TextureData td, UnmanagedFast2DArray<byte> clippingMask,
		uint seed, CancellationToken cancellationToken, bool multithreaded)
	{
		if (td is null)
			throw new ArgumentNullException(nameof(td));
		if (clippingMask is null)
			throw new ArgumentNullException(nameof(clippingMask));

		for (var i = 0; i < VerticalLines; ++i)
		{
			// Multiplying before the integer division spreads lines evenly; 256 pixels and 10
			// lines put them at 0, 25, 51, 76 and so on, with a line at 0 but none at the far
			// edge.
			var x = i * td.PixelSize.X / VerticalLines;
			for (var y = 0; y < td.PixelSize.Y; ++y)
				ApplyColor(Color.White, td, clippingMask, x, y);
			if (cancellationToken.IsCancellationRequested)
				return;
		}

		for (var i = 0; i < HorizontalLines; ++i)
		{
			var y = i * td.PixelSize.Y / HorizontalLines;
			for (var x = 0; x < td.PixelSize.X; ++x)
				ApplyColor(Color.White, td, clippingMask, x, y);
			if (cancellationToken.IsCancellationRequested)
				return;
		}
	}

	#endregion

	#region Serializable Members

	/// <summary>
	/// Zero or negative counts draw no lines in that direction.
	/// </summary>
	[Serialize(Optional = true)]
	[Editable]
	public int VerticalLines = 10;

	[Serialize(Optional = true)]
	[Editable]
	public int HorizontalLines = 10;

	#endregion
}
