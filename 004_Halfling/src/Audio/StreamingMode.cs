namespace Halfling.Audio
{
    /// <summary>
    /// Whether a sound is loaded whole or read from its stream while it plays.
    /// </summary>
    public enum StreamingMode
    {
        /// <summary>The sound factory decides by the sound's length.</summary>
        Auto,
        /// <summary>Loaded whole.</summary>
        Simple,
        /// <summary>Read while it plays.</summary>
        Streaming,
    }
}
