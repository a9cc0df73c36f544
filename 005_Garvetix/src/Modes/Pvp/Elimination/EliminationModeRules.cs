/*
 * Tuning data for elimination: the mode icon, the selectable victory conditions and the two colors
 * the health bars blend between. Only the victory conditions take part in the portable hash.
 */
using Halfling.Serialization;
using Halfling.PortableHashing;
using Halfling.Graphics;

namespace Garvetix.Modes.Pvp.Elimination
{
	[ReflectiveSerialization( Explicit = true ), ReflectivePortableHashing( Explicit = true )]
	class EliminationModeRules : PvpModeRules
	{
		[Serialize]
		public ISprite Icon;
		[Serialize, PortableHash]
		public VictoryCondition[] VictoryConditions;
		[Serialize]
		public Color FullHealthColor;
		[Serialize]
		public Color ZeroHealthColor;
	}
}
