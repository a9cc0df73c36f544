/*
 * Serializable perimeter distance setting whose radius alone feeds portable hashing; IsDefault may
 * be absent from serialized data.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.MultiPlayer.Versus
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
    internal struct PerimeterDistance
	{
		[Serialize]
		[PortableHash]
		public float Radius;

		[Serialize]
		public string NameFmtKey;

		[Serialize(Optional = true)]
		public bool IsDefault;
	}
}
