/*
 * Holds the point-match settings that travel with a PvP game's start data: the team funds and
 * whether they are shared, the limits on changing ships, ship count, ship value and illegal ships,
 * and the goal score. The public constructor passes the shared PvP arguments to PvpInit and stores
 * the seven point-match values. The reader constructor assigns none of these values itself.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Garvetix.Modes.MultiPlayer.Pvp.Pointmatch
{
	[ReflectiveSerialization(Explicit=true)]
	abstract class PointmatchInit : PvpInit
	{
		[Serialize] public int TeamFunds;
		[Serialize] public bool ShareTeamFunds;
		/// <summary>
		/// When false, every player respawns automatically; when true, only AI players do, and
		/// humans must turn auto-respawn on.
		/// </summary>
		[Serialize] public bool AllowChangeShips;
		[Serialize] public int MaxShipsPerPlayer;
		[Serialize] public int MaxShipValue;
		[Serialize] public bool AllowIllegalShips;
		/// <summary>
		/// Zero or less turns off the goal check, so only the time limit or a single remaining team
		/// ends the battle.
		/// </summary>
		[Serialize] public int GoalPoints;

		protected PointmatchInit(
			List<MPPlayerInit> players, ulong randSeed, int teams, float gameSpeed, Time timeLimit,
			float perimeterDistance, bool shrinkingPerimeter, bool initToMax, bool fogOfWar, float fleetDistance, bool friendlyFire,
			int teamFunds, bool shareTeamFunds, bool allowChangeShips, int maxShipPerPlayer, int maxShipValue, bool allowIllegalShips,
			int goalPoints) :
			base(players, randSeed, teams, gameSpeed, timeLimit, perimeterDistance, shrinkingPerimeter, initToMax, fogOfWar, fleetDistance, friendlyFire)
		{
			TeamFunds = teamFunds;
			ShareTeamFunds = shareTeamFunds;
			AllowChangeShips = allowChangeShips;
			MaxShipsPerPlayer = maxShipPerPlayer;
			MaxShipValue = maxShipValue;
			AllowIllegalShips = allowIllegalShips;
			GoalPoints = goalPoints;
		}

		protected PointmatchInit(GenericSerialReader reader) : base(reader)
		{ }
	}
}
