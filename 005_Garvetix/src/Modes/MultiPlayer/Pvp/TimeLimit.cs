/*
 * Serializable time-limit option in seconds; only Seconds is portable-hashed, and IsDefault may be
 * missing from data.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Utilities;

namespace Garvetix.Modes.MultiPlayer.Pvp
{
	[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
	struct TimeLimit
	{
		[Serialize, PortableHash]
		public float Seconds;
		[Serialize]
		public string NameFmtKey;
		[Serialize(Optional = true)]
		public bool IsDefault;
	}
}
