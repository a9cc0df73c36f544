/*
 * Holds elimination mode data. All fields are serialized, but only VictoryConditions is included
 * in the portable hash; the icon and the health-bar colours are not.
 */
using Garvetix.Game;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.MultiPlayer.Pvp.Elimination
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class EliminationModeRules
		: PvpModeRules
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
