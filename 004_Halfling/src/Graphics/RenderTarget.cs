using System;
using System.Runtime.InteropServices;

using Halfling.Geometry;

namespace Halfling.Graphics;

/// <summary>
/// A texture that can be drawn into (see <see cref="GraphicsManager.RenderTarget"/>) and then drawn
/// with like any texture. Made by <see cref="GraphicsManager.CreateRenderTarget"/>.
/// </summary>
public abstract class RenderTarget : Texture
{
	public abstract bool HasDepthStencil { get; }

	/// <summary>
	/// Reads a pixel through <see cref="Texture.GetUnsafeTempPointer"/>. Render targets are written
	/// only by drawing, so setting a pixel throws.
	/// </summary>
	public override unsafe IntColor this[int x, int y, int mipLevel = 0]
	{
		get
		{
			var ptr = GetUnsafeTempPointer(mipLevel, out int strideBytes, true);
			return *(IntColor*)((byte*)ptr + (long)y * strideBytes + x * sizeof(IntColor));
		}
		set => throw new NotSupportedException("The pixels of a render target are set by drawing into it.");
	}

	protected RenderTarget(IntVector2 size)
		: base(new CreationParameters(null), PerformanceMode.Static, size)
	{}

	/// <summary>
	/// Rebuilds the lower mip levels from level 0.
	/// </summary>
	public abstract void GenerateMipLevels();
	/// <summary>
	/// Draws into this target use the depth and stencil buffer of another target. Platforms that
	/// cannot share depth buffers throw <see cref="NotSupportedException"/>.
	/// </summary>
	public virtual void LinkDepthStencilTo(RenderTarget target)
	{
		throw new NotSupportedException("This platform cannot link render target depth and stencil buffers.");
	}

	/// <summary>
	/// Draws into this target use the depth and stencil buffer of the back buffer. Platforms that
	/// cannot share depth buffers throw <see cref="NotSupportedException"/>.
	/// </summary>
	public virtual void LinkDepthStencilToBackBuffer()
	{
		throw new NotSupportedException("This platform cannot link render target depth and stencil buffers.");
	}
	/// <summary>
	/// Copies a rectangle of this target into another.
	/// </summary>
	public abstract void CopyTo(RenderTarget target, IntRect sourceRect, IntVector2 destLoc, bool copyRgba = true, bool copyDepthStencil = false);

	/// <summary>
	/// Render targets cannot be copied into plain textures; use <see cref="CopyTo"/> or
	/// <see cref="Texture.ToData"/>.
	/// </summary>
	public sealed override Texture Clone(PerformanceMode perfMode)
	{
		throw new NotSupportedException("Render targets cannot be cloned.");
	}

	/// <summary>
	/// The pixels of a render target are on the device already.
	/// </summary>
	public sealed override void UploadHint()
	{}

	/// <summary>
	/// Also stops drawing into this target if the graphics manager still does.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		if(disposing)
		{
			var gfx = GetGraphicsManager();
			if(gfx is not null && ReferenceEquals(gfx.RenderTarget, this))
			{
				gfx.RenderTarget = null;
			}
		}
	}
}
