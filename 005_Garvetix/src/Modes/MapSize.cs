/*
 * Holds the serialized data of one map size: the text keys for its name and tip, and its galaxy
 * generator.
 */
using Halfling;
using Halfling.Serialization;
using Garvetix.Generators.Galaxies;
using Garvetix.Localization;

namespace Garvetix.Modes;

[ReflectiveSerialization(Explicit = true)]
internal class MapSize
{
	[Serialize]
	public KeyString NameKey;

	[Serialize]
	public KeyString TipKey;

	[Serialize]
	public GalaxyGenerator MapGenerator;
}
