namespace Halfling.Particles;

/// <summary>
/// The time step handed to particle updaters.
/// </summary>
public readonly struct ParticleDeltaTime
{
    public ParticleDeltaTime(float seconds)
    {
        Seconds = seconds;
    }

    /// <summary>
    /// The length of the step in seconds.
    /// </summary>
    public float Seconds { get; }

    public static implicit operator float(in ParticleDeltaTime dt) => dt.Seconds;
}
