/*
 * Point-match rule data: the goal-score bounds and default, which are both serialized and portably
 * hashed, and the tick sounds, which are only serialized.
 */
using Halfling.Audio;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.MultiPlayer.Pvp.Pointmatch
{
	[ReflectiveSerialization(Explicit=true)][ReflectivePortableHashing(Explicit=true)]
	abstract class PointmatchModeRules : PvpModeRules
	{
		[Serialize][PortableHash] public int MinGoalPoints;
		[Serialize][PortableHash] public int MaxGoalPoints;
		[Serialize][PortableHash] public int DefaultGoalPoints;

		[Serialize] public ISoundEffect PointsTickUpSound;
		[Serialize] public ISoundEffect PointsTickDownSound;
	}
}
