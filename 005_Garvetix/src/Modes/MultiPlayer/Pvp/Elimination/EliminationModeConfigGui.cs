/*
 * Builds the lobby configuration page for elimination, registered through the game mode attribute.
 * On top of the shared PvP widgets it adds a synced drop list of the rules' victory conditions.
 * CreateMPGameInit reads every widget's current value into a new EliminationInit, in the
 * constructor's parameter order.
 */
using Garvetix.Game;
using Garvetix.Localization;
using Halfling;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Text;
using Halfling.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes.MultiPlayer.Pvp.Elimination
{
    [MPGameModeConfig("Elimination", "EliminationModeConfig/Name", "EliminationModeConfig/Description", SortOrder = 0)]
    class EliminationModeConfigGui
        : PvpModeConfigGui
    {
        //
        // Properties
        //

        public override ISprite Icon => Rules.Icon;

        public EliminationModeRules Rules => GameApp.Rules.EliminationMode;

        //
        // Members
        //

        protected readonly Wrapper<VictoryCondition> _victoryCondition;

        //
        // Constructors
        //

        public EliminationModeConfigGui(MPGameModeConfigGui.IGameInfo gameInfo)
            : base(gameInfo, "EliminationModeConfig", "Elimination", Features.All)
        {
            // LINQ First throws if no victory condition is flagged IsDefault. Each entry's label
            // formats its goal as a percent, so 0.5 is shown as 50.
            _victoryCondition = CreateSyncedDropList(
                Strings.KeyString("EliminationModeConfig/VictoryCondition"),
                Strings.KeyString("EliminationModeConfig/VictoryConditionTip"),
                Rules.VictoryConditions,
                Rules.VictoryConditions.First(vc => vc.IsDefault),
                vc => Strings.KeyStringFmt(
                    vc.NameFmtKey,
                    vc.DestructionGoal * 100f),
                "VictoryCondition");
        }

        //
        // Interface and Overrides
        //

        public override MPGameInit CreateMPGameInit(List<MPPlayerInit> players, ulong randSeed)
            => new EliminationInit(
                players,
                randSeed,
                _teams.Value.TeamCount,
                _gameSpeed.Value.Speed,
                _timeLimit.Value.Seconds,
                _perimeterDistance.Value.Radius,
                _shrinkingPerimeter.Value,
                _initToMax.Value,
                _fogOfWar.Value,
                _fleetDistance.Value.Distance,
                _friendlyFire.Value,
                _victoryCondition.Value.DestructionGoal);

        //
        // PvP stuff
        //

        protected sealed override PvpModeRules GetPvpModeRules()
            => Rules;
    }
}
