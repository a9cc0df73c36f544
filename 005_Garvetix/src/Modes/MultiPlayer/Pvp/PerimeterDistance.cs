/*
 * Serializable perimeter-radius option; only Radius enters the portable hash, and IsDefault may be
 * missing from data.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Utilities;

namespace Garvetix.Modes.MultiPlayer.Pvp
{
	[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
	struct PerimeterDistance
	{
		[Serialize, PortableHash]
		public float Radius;
		[Serialize]
		public string NameFmtKey;
		[Serialize(Optional = true)]
		public bool IsDefault;
	}
}
