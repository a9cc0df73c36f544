using System;

namespace Halfling.Graphics;

/// <summary>
/// Returned by <see cref="GraphicsManager.BeginDraw"/>: disposing it ends the drawing, so a frame
/// can be drawn inside a <c>using</c> block.
/// </summary>
public sealed class DrawEnder : IDisposable
{
	private readonly GraphicsManager _gfx;

	internal DrawEnder(GraphicsManager gfx)
	{
		_gfx = gfx;
	}

	public void Dispose()
	{
		_gfx.EndDraw();
	}
}
