/*
 * Simulation-side elimination logic. It records each team's and player's starting ship value once,
 * reports current value as a fraction of it, and on each input tick ends the battle when one team
 * is left or time runs out. A team stays in while it has not forfeited and, with a destruction
 * goal, keeps more than 1 - goal of its start. The winners are the remaining teams with the
 * highest fraction.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Simulation;
using Halfling.Timing;
using Garvetix.Ships;

namespace Garvetix.Modes.Pvp.Elimination
{
	[ReflectiveSerialization( Explicit = true ), SerialDerivedType( TypeName = "EliminationMode" )]
	class EliminationSimModeManager : PvpSimModeManager
	{
		/// <summary>
		/// Starting TotalPhysicalValue totals, keyed by team and by player index; InitSimRoot fills
		/// them once and they are serialized with the mode.
		/// </summary>
		[Serialize]
		protected readonly Dictionary<int, int> _initTeamValues = new Dictionary<int, int>();
		[Serialize]
		protected readonly Dictionary<int, int> _initPlayerValues = new Dictionary<int, int>();


		public EliminationModeRules Rules => GameApp.Rules.EliminationMode;
		public new EliminationGameModeManager GameMode => (EliminationGameModeManager)base.Game.Mode;
		public new EliminationInit Init => GameMode.Init;


		public EliminationSimModeManager( SimRoot sim )
			: base( sim )
		{
		}

		[GenericConstructor]
		protected EliminationSimModeManager( GenericSerialReader reader )
			: base( reader )
		{
		}

		public override void InitSimRoot()
		{
			base.InitSimRoot();

			foreach( var ship in Sim.Ships )
			{
				int team = ship.Metadata.Team;
				// Ships with a negative team or player index are left out of that total.
				if( team >= 0 )
				{
					// TryGetValue leaves value at 0 for a new key, so the first ship starts the
					// sum.
					_initTeamValues.TryGetValue( team, out int value );
					value += ship.TotalPhysicalValue;
					_initTeamValues[ team ] = value;
				}

				int playerIndex = ship.Metadata.PlayerIndex;
				if( playerIndex >= 0 )
				{
					_initPlayerValues.TryGetValue( playerIndex, out int value );
					value += ship.TotalPhysicalValue;
					_initPlayerValues[ playerIndex ] = value;
				}

			}
		}

		public override void OnInputTick( Time dt )
		{
			base.OnInputTick( dt );

			// Once the battle has ended, no further end checks are made.
			if( !GameMode.IsBattleEnded )
			{
				if( _HasOneRemainingTeam() || _HasTimeLimitExpired() )
				{
					GameMode.EndBattle( GetWinningTeams() );
				}
			}

			bool _HasOneRemainingTeam()
			{
				// Needs at least two teams, so a single-team game never ends this way.
				return GameMode.Teams.Count > 1 && CountRemainingTeams() <= 1;
			}

			bool _HasTimeLimitExpired()
			{
				// With a shrinking perimeter, running out of time does not end the battle here.
				return TimeRemaining.HasValue && TimeRemaining.Value <= 0 && !Init.ShrinkingPerimeter;
			}
		}

		public override bool TeamHasUnlimitedSight( int team )
		{
			return base.TeamHasUnlimitedSight( team ) || CalculateTeamValue( team ) == 0;
		}

		public float CalculateTeamValueFraction( int team )
		{
			_initTeamValues.TryGetValue( team, out int initValue );
			// A team with no recorded start value reads as 0 rather than dividing by zero.
			if( initValue == 0 ) return 0;
			return (float)CalculateTeamValue( team ) / (float)initValue;
		}

		public float CalculatePlayerValueFraction( int playerIndex )
		{
			_initPlayerValues.TryGetValue( playerIndex, out int initValue );
			if( initValue == 0 ) return 0;
			return (float)CalculatePlayerValue( playerIndex ) / (float)initValue;
		}

		private int CountRemainingTeams()
		{
			int count = 0;
			foreach( int team in GameMode.Teams )
			{
				if( !GameMode.HasTeamForfeited( team ) )
				{
					if( Init.DestructionGoal > 0 )
					{
						float fraction = CalculateTeamValueFraction( team );
						// Strictly greater: with goal 0.75, a team at exactly 0.25 is no longer
						// counted.
						if( fraction > 1 - Init.DestructionGoal )
						{
							count++;
						}
					}
					else
					{
						count++;
					}
				}
			}
			return count;
		}

		private List<int> GetWinningTeams()
		{
			var curWinningTeams = new List<int>();

			// Because the maximum starts at 0, zero-fraction teams are added until a higher team
			// clears them. Fractions 0, 0.4, 0.4 give the last two teams, and if all are 0 every
			// team that has not forfeited wins.
			float teamMaxValue = 0;
			foreach( int team in GameMode.Teams )
			{
				if( !GameMode.HasTeamForfeited( team ) )
				{
					float value = CalculateTeamValueFraction( team );
					if( value > teamMaxValue )
					{
						curWinningTeams.Clear();
						curWinningTeams.Add( team );
						teamMaxValue = value;
					}
					else if( value.Equals( teamMaxValue ) )
					{
						curWinningTeams.Add( team );
					}
				}
			}

			return curWinningTeams;
		}

		protected sealed override PvpModeRules GetPvpModeRules()
		{
			return Rules;
		}

		protected override string GetKeyStringGroup()
		{
			return "EliminationMode";
		}
	}
}
