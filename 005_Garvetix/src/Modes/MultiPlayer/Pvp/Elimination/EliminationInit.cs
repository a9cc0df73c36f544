/*
 * Carries elimination match settings: all the PvP options plus a DestructionGoal fraction. It is
 * serialized under the name "Elimination" and creates the matching game mode manager.
 */
using Garvetix.Game.Multiplayer;
using Halfling.Serialization.Generic;
using Halfling;
using System.Collections.Generic;
using Halfling.Timing;
using Halfling.Serialization;

namespace Garvetix.Modes.MultiPlayer.Pvp.Elimination
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Elimination")]
	class EliminationInit
		: PvpInit
	{
		//
		// Public Members
		//

		[Serialize]
		public float DestructionGoal;

		//
		// Constructors
		//

		public EliminationInit(
			List<MPPlayerInit> players,
			ulong randSeed,
			int teams,
			float gameSpeed,
			Time timeLimit,
			float perimeterDistance,
			bool shrinkingPerimeter,
			bool initToMax,
			bool fogOfWar,
			float fleetDistance,
			bool friendlyFire,
			float destructionGoal)
			: base(players, randSeed, teams, gameSpeed, timeLimit, perimeterDistance, shrinkingPerimeter, initToMax, fogOfWar, fleetDistance, friendlyFire)
		{
			// The simulation applies the destruction threshold only when this is above 0. With 0,
			// a team stays in until it forfeits.
			DestructionGoal = destructionGoal;
		}

		[GenericConstructor]
		public EliminationInit(GenericSerialReader reader) : base(reader) { }

		/// <summary>
		/// Each manager is created with this init, which it later reads back through its Init
		/// property.
		/// </summary>
		public override GameModeManager CreateGameModeManager(GameRoot game)
			=> new EliminationGameModeManager(game, this);
	}
}
