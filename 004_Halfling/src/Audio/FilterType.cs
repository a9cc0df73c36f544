namespace Halfling.Audio
{
    /// <summary>
    /// The kinds of filter an <see cref="AudioGroup"/> or <see cref="SoundInstance"/> applies
    /// (<see cref="FilterParams"/>).
    /// </summary>
    public enum FilterType
    {
        LowPass,
        BandPass,
        HighPass,
        NotchFilter,
        LowPassOnePole,
        HighPassOnePole,
        /// <summary>Low pass with resonance (QFactor) at the cut-off.</summary>
        LowPassAmplify,
        /// <summary>High pass with resonance (QFactor) at the cut-off.</summary>
        HighPassAmplify,
        /// <summary>Band pass with resonance (QFactor) at the centre.</summary>
        BandPassAmplify,

        Notch = NotchFilter,
    }
}
