/*
 * Serializable victory-condition option; only DestructionGoal is portable-hashed, and IsDefault
 * may be absent from data.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Utilities;

namespace Garvetix.Modes.MultiPlayer.Pvp.Elimination
{
	[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
	struct VictoryCondition
	{
		[Serialize, PortableHash]
		public float DestructionGoal;
		[Serialize]
		public string NameFmtKey;
		/// <summary>
		/// Missing IsDefault data leaves the field at false.
		/// </summary>
		[Serialize(Optional = true)]
		public bool IsDefault;
	}
}
