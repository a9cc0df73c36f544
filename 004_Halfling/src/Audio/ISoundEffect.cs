using System.Collections.Generic;

namespace Halfling.Audio
{
    /// <summary>
    /// A sound to play with some variety: one of several sounds, at a volume and speed picked
    /// within ranges.
    /// </summary>
    public interface ISoundEffect
    {
        /// <summary>
        /// One of <see cref="Sounds"/>, picked at random; null when there are none.
        /// </summary>
        Sound? Sound { get; }
        IReadOnlyList<Sound>? Sounds { get; }
        Range<float> VolumeRange { get; }
        Range<float> SpeedRange { get; }
    }
}
