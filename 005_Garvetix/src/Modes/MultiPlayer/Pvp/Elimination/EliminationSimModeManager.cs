/*
 * Keeps elimination mode state inside the simulation. At init it records each team's and each
 * player's total ship value, and later reports current value as a fraction of those totals. Each
 * fixed update, while the battle is running, it ends the battle when one team remains or the time
 * limit runs out. Winners are the non-forfeited teams with the highest remaining fraction.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using Garvetix.Localization;
using Halfling;
using Halfling.Timing;
using Garvetix.Game.Gui;
using Halfling.Gui;

namespace Garvetix.Modes.MultiPlayer.Pvp.Elimination
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "EliminationMode")]
	class EliminationSimModeManager
		: PvpSimModeManager
	{
		//
		// Properties
		//

		public EliminationModeRules Rules => GameApp.Rules.EliminationMode;

		public EliminationGameModeManager GameMode => (EliminationGameModeManager)Game.Mode;

		public EliminationInit Init => GameMode.Init;

		//
		// Members
		//

		[Serialize]
		protected readonly Dictionary<int, int> _initTeamValues = new Dictionary<int, int>();

		/// <summary>
		/// Both maps are filled once in InitSimRoot and serialized. They are the divisors for every
		/// value fraction.
		/// </summary>
		[Serialize]
		protected readonly Dictionary<int, int> _initPlayerValues = new Dictionary<int, int>();

		//
		// Constructors
		//

		public EliminationSimModeManager(SimRoot sim) : base(sim) { }

		[GenericConstructor]
		protected EliminationSimModeManager(GenericSerialReader reader) : base(reader) { }

		//
		// Initialization
		//

		public override void InitSimRoot()
		{
			base.InitSimRoot();
			
			// Sums TotalPhysicalValue per team and per player. Ships with a negative team or
			// player index skip that sum.
			foreach (var ship in Sim.Ships)
			{
				int team = ship.Metadata.Team;
				if (team >= 0)
				{
					// A missing key yields 0, so the first ship of a team starts its total.
					_initTeamValues.TryGetValue(team, out int value);
					value += ship.TotalPhysicalValue;
					_initTeamValues[team] = value;
				}

				int playerIndex = ship.Metadata.PlayerIndex;
				if (playerIndex >= 0)
				{
					_initPlayerValues.TryGetValue(playerIndex, out int pValue);
					pValue += ship.TotalPhysicalValue;
					_initPlayerValues[playerIndex] = pValue;
				}
			}
		}

		//
		// Update
		//

		public override void FixedUpdate()
		{
			base.FixedUpdate();

			if (!GameMode.IsBattleEnded)
			{
				// Standard victory condition: All other teams have been defeated.
				// Victory condition in destruction mode: Other teams have dropped
				// below the destruction goal.

				bool _HasOneRemainingTeam()
					=> GameMode.Teams.Count > 1
					&& CountRemainingTeams() <= 1;

				bool _HasTimeLimitExpired() => TimeRemaining.HasValue
					&& TimeRemaining <= Time.Zero
					&& !Init.ShrinkingPerimeter;

				// A single remaining team ends the battle only when the mode has more than one
				// team. An expired time limit ends it only when the perimeter is not shrinking.
				if (_HasOneRemainingTeam() || _HasTimeLimitExpired())
				{
					GameMode.EndBattle(GetWinningTeams());
				}
			}
		}

		//
		// State
		//

		public override bool TeamHasUnlimitedSight(int team)
			=> base.TeamHasUnlimitedSight(team)
			|| CalculateTeamValue(team) == 0;

		/// <summary>
		/// Current value over initial value: 300 remaining of 1200 gives 0.25.
		/// </summary>
		public float CalculateTeamValueFraction(int team)
		{
			_initTeamValues.TryGetValue(team, out int initValue);
			return (float)CalculateTeamValue(team) / initValue;
		}

		public float CalculatePlayerValueFraction(int playerIndex)
		{
			_initPlayerValues.TryGetValue(playerIndex, out int initValue);
			return (float)CalculatePlayerValue(playerIndex) / initValue;
		}

		/// <summary>
		/// Counts non-forfeited teams. With a destruction goal, a team counts only while its
		/// fraction is above 1 - goal; with a goal of 0.75, a team at 0.25 or below is out.
		/// </summary>
		private int CountRemainingTeams()
		{
			var result = 0;

			foreach (int team in GameMode.Teams)
			{
				if (!GameMode.HasTeamForfeited(team))
				{
					if (Init.DestructionGoal > 0f)
					{
						float currentFraction = CalculateTeamValueFraction(team);
						float zeroFraction = 1 - Init.DestructionGoal;

						if (currentFraction > zeroFraction)
						{
							result++;
						}
					}
					else
					{
						result++;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Keeps the highest fraction seen and every team that ties it exactly. For example,
		/// fractions 0.4, 0.6 and 0.6 give the last two teams. A team at 0 joins the winners only
		/// if no team is above 0.
		/// </summary>
		private List<int> GetWinningTeams()
		{
			var result = new List<int>();
			var fraction = 0f;

			foreach (int team in GameMode.Teams)
			{
				if (!GameMode.HasTeamForfeited(team))
				{
					float teamFraction = CalculateTeamValueFraction(team);
					if (teamFraction > fraction)
					{
						result.Clear();
						result.Add(team);
						fraction = teamFraction;
					}
					else if (teamFraction.Equals(fraction))
					{
						result.Add(team);
					}
				}
			}

			return result;
		}

		//
		// PvP stuff
		//

		protected sealed override PvpModeRules GetPvpModeRules()
			=> Rules;

		/// <summary>
		/// The same key group as the game-side manager.
		/// </summary>
		protected override string GetKeyStringGroup()
			=> "EliminationMode";		
	}
}
