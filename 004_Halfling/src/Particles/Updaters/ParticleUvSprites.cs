/*
 * Holds the serialized settings of a particle updater. SpriteIndexIn names the data it reads and
 * UvRectOut the data it writes. The other settings are TextureSize, SpriteSize, SpriteCount,
 * SpritesPerRow and a PixelOffset.
 */
using Halfling.Geometry;
using Halfling.Serialization;

namespace Halfling.Particles.Updaters
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "UvSprites")]
    public class ParticleUvSprites : BaseParticleDataUpdater
    {
        [Serialize(Optional = true)]
        public ParticleDataID SpriteIndexIn { get; set; }

        [Serialize(Optional = true)]
        public ParticleDataID UvRectOut { get; set; }

        /// <summary>
        /// Every setting is optional in serialized data, so it may be left at its default.
        /// </summary>
        [Serialize(Optional = true)]
        public IntVector2 TextureSize { get; set; }

        [Serialize(Optional = true)]
        public IntVector2 SpriteSize { get; set; }

        [Serialize(Optional = true)]
        public int SpriteCount { get; set; }

        [Serialize(Optional = true)]
        public int SpritesPerRow { get; set; }

        [Serialize(Optional = true)]
        public IntVector2 PixelOffset { get; set; }
    }
}
