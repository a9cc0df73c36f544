using Halfling.Geometry;
using Halfling.Graphics;

namespace Halfling.Particles.Renderers;

/// <summary>
/// Draws the particles of a system. A renderer keeps no per-system data itself: each system
/// holds the geometry object the renderer created for it and hands it back in every call.
/// </summary>
public interface IParticleRenderer
{
    bool AllowMultithreading { get; }

    object CreateGeometry(GraphicsManager gfx, int count);

    /// <summary>
    /// Called after particles are added; count is the new particle count.
    /// </summary>
    void AllocateGeometry(object geometry, int count);

    void DeleteGeometry(object geometry, int startIndex, int count, ParticleDeleteMode deleteMode);

    /// <summary>
    /// Called once before the UpdateGeometry calls of a refresh.
    /// </summary>
    void PreUpdateGeometry(GraphicsManager gfx, ParticleSystemState state, object geometry);

    void UpdateGeometry(GraphicsManager gfx, ParticleSystemState state, object geometry, int startIndex, int count);

    void DrawGeometry(GraphicsManager gfx, ParticleSystemState state, object geometry, int count);

    /// <summary>
    /// The area the particles from startIndex cover when drawn.
    /// </summary>
    Rect CalculateBoundingRect(ParticleSystemState state, int startIndex, int count);
}
