using Garvetix.Localization;
using Halfling.Serialization;

namespace Garvetix.Modes.Pvp;

/// <summary>
/// One choice of the lobby's asteroid density list; the game's init carries the chosen index.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal struct AsteroidDensity
{
	[Serialize]
	public KeyString NameKey;

	[Serialize(Optional = true)]
	public bool IsDefault;
}
