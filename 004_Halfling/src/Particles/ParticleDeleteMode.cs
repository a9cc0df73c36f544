namespace Halfling.Particles;

/// <summary>
/// How particles leave a system, as told to the renderers' DeleteGeometry.
/// </summary>
public enum ParticleDeleteMode
{
    /// <summary>
    /// The particles in the range expired; the particles after them move down to fill the gap,
    /// keeping their order.
    /// </summary>
    Shift,
    /// <summary>
    /// Every particle was removed at once.
    /// </summary>
    Clear
}
