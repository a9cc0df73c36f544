/*
 * Lobby configuration screen for elimination. On top of the shared PvP options it adds a synced
 * drop list of victory conditions, and when the game starts it turns all the chosen values into an
 * EliminationInit.
 */
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game.Multiplayer;
using Halfling.Graphics;
using Garvetix.Localization;
using Halfling;

namespace Garvetix.Modes.Pvp.Elimination
{
	[MPGameModeConfig( "Elimination", "EliminationModeConfig/Name", "EliminationModeConfig/Description", SortOrder = 0 )]
	class EliminationMPModeConfigGui : PvpMPModeConfigGui
	{
		public override ISprite Icon => Rules.Icon;
		public EliminationModeRules Rules => GameApp.Rules.EliminationMode;

		protected readonly Wrapper<VictoryCondition> _victoryCondition;


		public EliminationMPModeConfigGui( IGameInfo gameInfo )
			: base( gameInfo, "EliminationModeConfig", "Elimination", Features.All )
		{
			//victory condition
			_victoryCondition = CreateSyncedDropList( 
				Strings.KeyString( "EliminationModeConfig/VictoryCondition" ),
				Strings.KeyString( "EliminationModeConfig/VictoryConditionTip" ),
				Rules.VictoryConditions,
				Rules.VictoryConditions.First( vc => vc.IsDefault ),
				vc => Strings.KeyStringFmt( vc.NameFmtKey, vc.DestructionGoal * 100 ),
				syncName: "VictoryCondition" );
		}

		public override MPGameInit CreateMPGameInit( List<MPPlayerInit> players, ulong randSeed )
		{
			var init = new EliminationInit(
				players,
				randSeed,
				_teams.Value.TeamCount,
				_gameSpeed.Value.Speed,
				_gameSpeedControl.Value,
				_timeLimit.Value.Seconds,
				_perimeterDistance.Value.Radius,
				_shrinkingPerimeter.Value,
				_initToMax.Value,
				_fogOfWar.Value,
				_fleetDistance.Value.Distance,
				_friendlyFire.Value,
				_victoryCondition.Value.DestructionGoal );

			return init;
		}

		protected sealed override PvpModeRules GetPvpModeRules()
		{
			return Rules;
		}
	}
}
