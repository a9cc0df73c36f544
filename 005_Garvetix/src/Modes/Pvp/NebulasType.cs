using Garvetix.Localization;
using Halfling.Serialization;

namespace Garvetix.Modes.Pvp;

/// <summary>
/// One choice of the lobby's nebulas type list; the game's init carries the chosen index.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal struct NebulasType
{
	[Serialize]
	public KeyString NameKey;

	[Serialize(Optional = true)]
	public bool IsDefault;
}
