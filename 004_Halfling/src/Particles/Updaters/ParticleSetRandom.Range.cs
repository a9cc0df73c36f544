using Halfling.Serialization;

namespace Halfling.Particles.Updaters;

public partial class ParticleSetRandom
{
    /// <summary>
    /// The range the random values are drawn from; its type picks the stream type of DataOut.
    /// </summary>
    [Serialize(Optional = true)]
    public FlexRange Range { get; set; } = null!;
}
