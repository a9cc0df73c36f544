/*
 * Arena entry in the multiplayer mode setup: the attribute supplies its id, its name and
 * description string keys and its sort order, and the base class holds the option widgets.
 * CreateMPGameInit reads their current values into an ArenaInit.
 */
using System.Collections.Generic;
using Garvetix.Game.Multiplayer;
using Halfling.Graphics;
using Halfling.Timing;

namespace Garvetix.Modes.MultiPlayer.Pvp.Pointmatch.Arena
{
    [MPGameModeConfig("Arena", "ArenaModeConfig/Name", "ArenaModeConfig/Description",
        SortOrder = 1)]
    internal class ArenaModeConfigGui : PointmatchModeConfigGui
    {
        public override ISprite Icon { get { return Rules.Icon; } }
        public ArenaModeRules Rules { get { return GameApp.Rules.ArenaMode; } }

        public ArenaModeConfigGui(IGameInfo gameInfo)
            : base(gameInfo, "ArenaModeConfig", "Arena", Features.All)
        {
        }

        public override MPGameInit CreateMPGameInit(List<MPPlayerInit> players, ulong randSeed)
        {
            // When at most one ship per player is allowed, int.MaxValue is passed for the ship
            // value cap so that it never limits. Example: maxShips 1 with maxShipValue 5000 sends
            // int.MaxValue.
            return new ArenaInit(players, randSeed,
                _teams.Value.TeamCount,
                _gameSpeed.Value.Speed, _timeLimit.Value.Seconds,
                _perimeterDistance.Value.Radius, _shrinkingPerimeter.Value, _initToMax.Value, _fogOfWar.Value,
                _fleetDistance.Value.Distance, _friendlyFire.Value,
                _funds.Value, _shareTeamFunds.Value, _allowChangeShips.Value,
                _maxShips.Value,
                (_maxShips.Value > 1) ? _maxShipValue.Value : int.MaxValue,     // Ignore maxShipValue if there is only one maxShip
                _allowIllegalShips.Value,
                _goalPoints.Value);
        }

        protected override PointmatchModeRules GetPointmatchModeRules()
        {
            return Rules;
        }
    }
}
