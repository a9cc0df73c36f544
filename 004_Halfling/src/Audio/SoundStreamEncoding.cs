namespace Halfling.Audio
{
    /// <summary>
    /// How a <see cref="SoundStream"/>'s samples are stored.
    /// </summary>
    public enum SoundStreamEncoding
    {
        /// <summary>Signed integers of BytesPerSample bytes (8-bit samples unsigned, as in WAV).</summary>
        PCM,
        /// <summary>32-bit floats, -1 to 1.</summary>
        IEEE_Float,

        PCMFloat = IEEE_Float,
        GoodFloat32 = IEEE_Float,
    }
}
