namespace Halfling.Physics2D;

public static partial class Settings {
    /// <summary>
    /// The fraction of the overlap that the solver removes in one step (0.2 removes a fifth of it).
    /// Higher values push shapes apart faster but make stacked contacts jitter.
    /// </summary>
    public const float Baumgarte = 0.2f;

    /// <summary>
    /// The most iterations an iterative distance or time-of-impact query may take.
    /// </summary>
    public const int MaxGJKIterations = 20;
}
