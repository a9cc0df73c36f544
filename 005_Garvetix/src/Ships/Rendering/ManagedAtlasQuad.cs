using System;

namespace Garvetix.Ships.Rendering;

/// <summary>
/// A handle to a quad kept in an <see cref="AtlasQuadManager"/>: setting <see cref="Data"/>
/// changes the quad drawn, and disposing it removes the quad.
/// </summary>
internal abstract class ManagedAtlasQuad : IDisposable
{
	/// <summary>
	/// The manager that holds the quad; null once the quad is removed.
	/// </summary>
	public abstract AtlasQuadManager Manager { get; }

	public abstract AtlasQuad Data { get; set; }

	public abstract void Dispose();
}
