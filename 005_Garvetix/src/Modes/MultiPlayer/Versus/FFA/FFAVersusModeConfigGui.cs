/*
 * Lobby configuration screen for free-for-all, registered with sort order 1. It reads its icon and
 * rules from the FFA rules and packs the shared lobby choices into an FFAVersusInit.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using System.Collections.Generic;

namespace Garvetix.Modes.MultiPlayer.Versus.FFA
{
    [MPGameModeConfig("FFAVersus", "FFAVersusModeConfig/Name", "FFAVersusModeConfig/Description", SortOrder = 1)]
    class FFAVersusModeConfigGui : VersusModeConfigGui
    {
        public override Halfling.Graphics.ISprite Icon => GameApp.Rules.FFAVersusMode.Icon;

        public override VersusModeRules Rules => GameApp.Rules.FFAVersusMode;

        public FFAVersusModeConfigGui(MPGameModeConfigGui.IGameInfo gameInfo)
            : base(gameInfo, "FFAVersusModeConfig")
        { }

        /// <summary>
        /// Every joining player starts on team 0. The game mode manager later replaces any team
        /// other than -1 with the player's own index.
        /// </summary>
        public override int GetNewPlayerTeam()
            => 0;

        /// <summary>
        /// The time limit's seconds value is cast straight to Time, and destruction goal, speed,
        /// init-to-max and fog of war are passed through.
        /// </summary>
        public override MPGameInit CreateMPGameInit(List<MPPlayerInit> players, ulong randSeed)
            => new FFAVersusInit(
                players, randSeed, _gameSpeed.Value.Speed,
                (Halfling.Timing.Time)_timeLimit.Value.Seconds,
                _victoryCondition.Value.DestructionGoal,
                _initToMax.Value, _fogOfWar.Value);

        /// <summary>
        /// Offers no team-only preview, unlike the team mode.
        /// </summary>
        protected override ShipPreviewMode[] GetShipPreviewModes()
            => new[] { ShipPreviewMode.Off, ShipPreviewMode.All };
    }
}
