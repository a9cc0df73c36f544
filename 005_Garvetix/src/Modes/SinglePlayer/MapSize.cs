/*
 * Serializable map-size option pairing localized name and tooltip keys with the galaxy generator
 * used.
 */
namespace Garvetix.Modes.SinglePlayer {
    using Generators.Galaxies;
    using Halfling.Serialization;
    using Localization;

    [ReflectiveSerialization(Explicit = true)]
	internal class MapSize {
		[Serialize]
		public KeyString NameKey;
		[Serialize]
		public KeyString TipKey;
		[Serialize]
		public GalaxyGenerator MapGenerator;
	}
}
