/*
 * Elimination victory option that is serialized by explicit marking; only DestructionGoal carries
 * the PortableHash mark, and IsDefault is an optional serialized field.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.Pvp.Elimination;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal struct VictoryCondition
{
	[Serialize]
	[PortableHash]
	public float DestructionGoal;

	[Serialize]
	public string NameFmtKey;

	[Serialize(Optional=true)]
	public bool IsDefault;
}
