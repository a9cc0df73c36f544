/*
 * Match settings for an elimination game: the shared PvP settings plus a destruction goal, a
 * fraction of each team's starting value that acts as the victory threshold. A goal of zero or
 * less means only forfeits reduce the count of remaining teams. CreateGame builds a GameRoot whose
 * mode manager is constructed with this same init.
 */
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Timing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Modes.Pvp.Elimination
{
	[ReflectiveSerialization( Explicit = true ), SerialDerivedType( TypeName = "Elimination" )]
	class EliminationInit : PvpInit
	{
		[Serialize]
		public float DestructionGoal;

		public EliminationInit(
			List<MPPlayerInit> players,
			ulong randSeed,
			int teams,
			float gameSpeed,
			GameSpeedControl gameSpeedControl,
			Time timeLimit,
			float perimeterDistance,
			bool shrinkingPerimeter,
			bool initToMax,
			bool fogOfWar,
			float fleetDistance,
			bool friendlyFire,
			float destructionGoal )
			: base( players, randSeed, teams, gameSpeed, gameSpeedControl,
				timeLimit, perimeterDistance, shrinkingPerimeter, initToMax, fogOfWar, fleetDistance, friendlyFire )
		{
			DestructionGoal = destructionGoal;
		}

		[GenericConstructor]
		public EliminationInit( GenericSerialReader reader )
			: base( reader )
		{
		}

		public override GameRoot CreateGame( NetManagerFactory netManager )
		{
			return new GameRoot( g => new EliminationGameModeManager( g, this ), netManager );
		}
	}
}
