/*
 * Time-limit option; Seconds alone is marked for the portable hash, while the name key and the
 * optional IsDefault are only marked for serialization.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.Pvp;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal struct TimeLimit
{
	[Serialize]
	[PortableHash]
	public float Seconds;

	[Serialize]
	public string NameFmtKey;

	[Serialize(Optional=true)]
	public bool IsDefault;
}
