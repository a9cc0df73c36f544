/*
 * Describes a sound effect as rules files define it, with the sound list and both ranges as
 * serialized fields. Each read of Sound picks one entry uniformly at random.
 */
using System.Collections.Generic;
using Halfling.Serialization;

namespace Halfling.Audio
{
    /// <summary>
    /// The <see cref="ISoundEffect"/> rules files describe.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    public class SoundEffect : ISoundEffect
    {
        [Serialize] public Sound[] Sounds = System.Array.Empty<Sound>();
        /// <summary>
        /// Both ranges default to 1 to 1, so an effect without ranges plays at plain volume and
        /// speed.
        /// </summary>
        [Serialize(Optional = true)] public Range<float> VolumeRange = new Range<float>(1f, 1f);
        [Serialize(Optional = true)] public Range<float> SpeedRange = new Range<float>(1f, 1f);

        public Sound? Sound => Sounds == null || Sounds.Length == 0 ? null : Sounds[System.Random.Shared.Next(Sounds.Length)];

        IReadOnlyList<Sound>? ISoundEffect.Sounds => Sounds;
        Range<float> ISoundEffect.VolumeRange => VolumeRange;
        Range<float> ISoundEffect.SpeedRange => SpeedRange;
    }
}
