/*
 * Sets up an Arena multiplayer match from the lobby. The option fields it reads come from the
 * Pointmatch config base class. When the game starts, their current values are packed into an
 * ArenaInit. The screen's icon and rules both come from the arena section of the app's rule set.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Halfling.Gui;
using Halfling;
using Halfling.Timing;
using Halfling.Serialization;
using Halfling.Graphics;
using Halfling.Geometry;
using Garvetix.GalaxyMap;
using LightAttribute = Halfling.Serialization.LightAttribute;
using StringsCfg = Garvetix.Localization.Strings;

namespace Garvetix.Modes.Pvp.Pointmatch.Arena
{
    /// <summary>
    /// Registers this screen as the "Arena" choice in the lobby's mode list, sorted by SortOrder 1.
    /// </summary>
    [MPGameModeConfig("Arena", "ArenaModeConfig/Name", "ArenaModeConfig/Description", SortOrder = 1)]
    class ArenaMPModeConfigGui : PointmatchMPModeConfigGui
    {
        public override ISprite Icon => Rules.Icon;
        /// <summary>
        /// Expression-bodied, so each read fetches GameApp.Rules.ArenaMode again rather than
        /// caching it.
        /// </summary>
        public ArenaModeRules Rules => GameApp.Rules.ArenaMode;

        /// <summary>
        /// Passes the "ArenaModeConfig" and "Arena" strings and every PvP feature flag up to the
        /// base screen.
        /// </summary>
        public ArenaMPModeConfigGui(MPModeConfigGui.IGameInfo gameInfo)
            : base(gameInfo, "ArenaModeConfig", "Arena", PvpMPModeConfigGui.Features.All)
        {
        }

        public override MPGameInit CreateMPGameInit(List<MPPlayerInit> players, ulong randSeed)
        {
            // The argument order must match ArenaInit's constructor. The ship-value cap is applied
            // only when more than one ship is allowed. For example, a max of 1 ship passes
            // int.MaxValue, while a max of 3 passes the chosen cap.
            return new ArenaInit(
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
                _funds.Value,
                _shareTeamFunds.Value,
                _allowChangeShips.Value,
                _maxShips.Value,
                _maxShips.Value > 1 ? _maxShipValue.Value : int.MaxValue,
                _allowIllegalShips.Value,
                _goalPoints.Value);
        }

        /// <summary>
        /// Hands the shared Pointmatch logic the arena rules.
        /// </summary>
        protected override PointmatchModeRules GetPointmatchModeRules() => Rules;
    }
}
