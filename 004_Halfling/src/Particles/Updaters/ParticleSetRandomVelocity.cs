using Halfling.Geometry;
using Halfling.Serialization;

namespace Halfling.Particles.Updaters;

/// <summary>
/// Sets the velocity <see cref="ParticleData"/> to a random angle and speed within the given range. This is useful for Initialization
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetRandomVelocity")]
public class ParticleSetRandomVelocity : BaseParticleDataUpdater
{
    /// <summary>
    /// The stream to set velocity
    /// </summary>
    [Serialize(Optional = true)]
    public ParticleDataID VelocityOut { get; set; }
    /// <summary>
    /// Speed is in game units per second
    /// </summary>
    [Serialize(Optional = true)]
    public Range<float> Speed { get; set; }

    /// <summary>
    /// Direction of motion
    /// </summary>
    [Serialize(Optional = true)]
    public Range<Angle> Direction { get; set; }
}
