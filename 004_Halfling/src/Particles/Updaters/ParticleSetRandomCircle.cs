using Halfling.Geometry;
using Halfling.Serialization;

namespace Halfling.Particles.Updaters;

/// <summary>
/// Sets the <see cref="ParticleDataType.Vector2"/> <see cref="ParticleData"/> in a <see cref="Circle"/>. This is useful for Initialization
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetRandomCircle")]
public class ParticleSetRandomCircle : BaseParticleDataUpdater
{
    /// <summary>
    /// The data to be set with the random, must be a type of <see cref="ParticleDataType.Vector2"/>
    /// </summary>
    [Serialize(Optional = true)]
    public ParticleDataID LocationOut { get; set; }
    /// <summary>
    /// The circle to set the particles in
    /// </summary>
    [Serialize(Optional = true)]
    public Circle Circle { get; set; }

    /// <summary>
    /// Whether or not to only set the particles in the perimeter of the circle, this means that all particles are the radius
    /// away from the center of the circle.
    /// </summary>
    [Serialize(Optional = true)]
    public bool Perimeter { get; set; }
}
