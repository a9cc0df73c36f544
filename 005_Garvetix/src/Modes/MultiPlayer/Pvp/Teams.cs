/*
 * Serializable team-count option; only TeamCount enters the portable hash, and IsDefault may be
 * missing from data.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Utilities;

namespace Garvetix.Modes.MultiPlayer.Pvp
{
	[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
	struct Teams
	{
		[Serialize, PortableHash]
		public int TeamCount;
		[Serialize]
		public string NameFmtKey;
		[Serialize(Optional = true)]
		public bool IsDefault;
	}
}
