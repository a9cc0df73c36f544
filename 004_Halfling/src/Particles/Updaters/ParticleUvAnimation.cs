/*
 * Holds the serialized settings of a particle updater. TimeIn names the data it reads and
 * UvRectOut the data it writes. The other settings are a float Framerate, TextureSize, FrameSize,
 * FrameCount, FramesPerRow, PixelOffset and a Looping flag.
 */
using Halfling.Geometry;
using Halfling.Serialization;

namespace Halfling.Particles.Updaters
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "UvAnimation")]
    public class ParticleUvAnimation : BaseParticleDataUpdater
    {
        [Serialize(Optional = true)]
        public ParticleDataID TimeIn { get; set; }

        [Serialize(Optional = true)]
        public ParticleDataID UvRectOut { get; set; }

        [Serialize(Optional = true)]
        public float Framerate { get; set; }

        /// <summary>
        /// TextureSize, FrameSize and PixelOffset are integer vectors, and FrameCount and
        /// FramesPerRow are plain ints.
        /// </summary>
        [Serialize(Optional = true)]
        public IntVector2 TextureSize { get; set; }

        [Serialize(Optional = true)]
        public IntVector2 FrameSize { get; set; }

        [Serialize(Optional = true)]
        public int FrameCount { get; set; }

        [Serialize(Optional = true)]
        public int FramesPerRow { get; set; }

        [Serialize(Optional = true)]
        public IntVector2 PixelOffset { get; set; }

        [Serialize(Optional = true)]
        public bool Looping { get; set; }
    }
}
