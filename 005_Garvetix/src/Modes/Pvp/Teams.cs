/*
 * Team-count option; TeamCount alone is marked for the portable hash, while the name key and the
 * optional IsDefault are only marked for serialization.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.Pvp;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal struct Teams
{
	[Serialize]
	[PortableHash]
	public int TeamCount;

	[Serialize]
	public string NameFmtKey;

	[Serialize(Optional=true)]
	public bool IsDefault;
}
