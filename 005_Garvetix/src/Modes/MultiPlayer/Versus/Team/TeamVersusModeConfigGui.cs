/*
 * Lobby configuration screen for the two-team mode, listed first with sort order 0. Besides the
 * shared versus options it adds synced controls for fleet distance, perimeter radius, shrinking
 * perimeter, shared team funds and team locking. It also decides where new players go, each
 * player's remaining budget, which teams are shown and who may switch teams. When the game starts,
 * its selections are packed into a TeamVersusInit.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Modes.MultiPlayer.Versus.FFA;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes.MultiPlayer.Versus.Team
{
    [MPGameModeConfig("TeamVersus", "TeamVersusModeConfig/Name", "TeamVersusModeConfig/Description", SortOrder = 0)]
    class TeamVersusModeConfigGui : VersusModeConfigGui
    {
        /// <summary>
        /// Current values of the synced controls, read by CreateMPGameInit and by the funds and
        /// team checks below.
        /// </summary>
        private readonly Halfling.Wrapper<FleetDistance> _fleetDistance;
        private readonly Halfling.Wrapper<PerimeterDistance> _perimeterDistance;
        private readonly Halfling.Wrapper<bool> _shrinkingPerimeter;
        private readonly Halfling.Wrapper<bool> _shareTeamFunds;
        private readonly Halfling.Wrapper<bool> _lockTeams;

        public override Halfling.Graphics.ISprite Icon => GameApp.Rules.TeamVersusMode.Icon;

        public override VersusModeRules Rules => GameApp.Rules.TeamVersusMode;


        public TeamVersusModeConfigGui(MPGameModeConfigGui.IGameInfo gameInfo)
            : base(gameInfo, "TeamVersusModeConfig")
        {
            // The default is the first entry marked IsDefault, and First throws if the rules mark
            // none. The label formats the entry's NameFmtKey with its distance.
            _fleetDistance = CreateSyncedDropList(
                Strings.KeyString("TeamVersusModeConfig/FleetDistance"),
                Strings.KeyString("TeamVersusModeConfig/FleetDistanceTip"),
                GameApp.Rules.TeamVersusMode.FleetDistances,
                GameApp.Rules.TeamVersusMode.FleetDistances.First(fd => fd.IsDefault),
                fd => Strings.KeyStringFmt(fd.NameFmtKey, fd.Distance),
                "FleetDistance",
                null, 810, true, true, null, null);

            _perimeterDistance = CreateSyncedDropList(
                Strings.KeyString("TeamVersusModeConfig/PerimeterDistance"),
                Strings.KeyString("TeamVersusModeConfig/PerimeterDistanceTip"),
                GameApp.Rules.TeamVersusMode.PerimeterDistances,
                GameApp.Rules.TeamVersusMode.PerimeterDistances.First(pd => pd.IsDefault),
                pd => Strings.KeyStringFmt(pd.NameFmtKey, pd.Radius),
                "PerimeterDistance",
                null, 820, true, true, null, null);

            // Passes a condition that holds only while the chosen time limit is above zero.
            _shrinkingPerimeter = CreateSyncedToggleButton(
                Strings.KeyString("TeamVersusModeConfig/ShrinkingPerimeter"),
                Strings.KeyString("TeamVersusModeConfig/ShrinkingPerimeterTip"),
                true,
                "ShrinkingPerimeter",
                null, 880, true, true, null,
                () => _timeLimit.Value.Seconds > 0);

            // Toggling raises a funds-changed event, because GetPlayerRemainingFunds uses this
            // value.
            _shareTeamFunds = CreateSyncedToggleButton(
                Strings.KeyString("TeamVersusModeConfig/ShareFunds"),
                Strings.KeyString("TeamVersusModeConfig/ShareFundsTip"),
                false,
                "ShareFunds",
                (_, __) => InvokePlayerFundsChanged(),
                890, true, true, null, null);

            // Toggling raises a joinability-changed event, because CanPlayerJoinTeam uses this
            // value.
            _lockTeams = CreateSyncedToggleButton(
                Strings.KeyString("TeamVersusModeConfig/LockTeams"),
                Strings.KeyString("TeamVersusModeConfig/LockTeamsTip"),
                false,
                "LockTeams",
                (_, __) => InvokeTeamJoinabilityChanged(),
                1190, false, true, null, null);
        }

        /// <summary>
        /// Picks the team with the fewest players. The strict &lt; sends ties to the lower index,
        /// so 2 vs 2 gives team 0 and 3 vs 1 gives team 1. Players on other team values, such as
        /// -1, are not counted.
        /// </summary>
        public override int GetNewPlayerTeam()
        {
            int retTeam = -1;
            int retTeamCount = int.MaxValue;
            for (int team = 0; team < TeamVersusGameModeManager.TEAMS; team++)
            {
                int teamCount = _gameInfo.Players.Count(p => p.Team == team);
                if (teamCount < retTeamCount)
                {
                    retTeam = team;
                    retTeamCount = teamCount;
                }
            }

            return retTeam;
        }
        public override int GetPlayerRemainingFunds(MPGameModeConfigGui.IPlayerInfo player)
        {
            using (var teamPlayers = Halfling.Pooling.TempList<MPGameModeConfigGui.IPlayerInfo>.Alloc())
            {
                teamPlayers.AddRange(_gameInfo.Players.Where(p => p.Team == player.Team));
                // Adding the player when missing counts their own spending and keeps the divisor
                // below at least 1.
                if (!teamPlayers.Contains(player))
                    teamPlayers.Add(player);

                // With shared funds, the whole budget belongs to the team and every member's
                // spending is subtracted. For example, 10000 minus 3000 and 2500 leaves 4500.
                if (_shareTeamFunds.Value)
                {
                    int remainingFunds = _funds.Value;
                    foreach (var pl in teamPlayers)
                        remainingFunds -= pl.TotalShipValue;

                    return remainingFunds;
                }
                else
                {
                    // Otherwise the budget is split evenly by integer division and only this
                    // player's spending is subtracted. For example, 10000 over 3 players is 3333,
                    // minus 1000 leaves 2333.
                    int remainingFunds = _funds.Value / teamPlayers.Count;
                    remainingFunds -= player.TotalShipValue;

                    return remainingFunds;
                }
            }
        }

        /// <summary>
        /// Teams 0 and 1 are always visible, in addition to whatever the base allows.
        /// </summary>
        public override bool CanSeeTeam(int team)
            => base.CanSeeTeam(team) || (team >= 0 && team < TeamVersusGameModeManager.TEAMS);

        public override bool CanPlayerJoinTeam(MPGameModeConfigGui.IPlayerInfo player, int team, bool requestedByHost)
        {
            // The base rules are checked first. When teams are locked, only requests made by the
            // host pass.
            if (!base.CanPlayerJoinTeam(player, team, requestedByHost))
                return false;
            return !_lockTeams.Value || requestedByHost;
        }

        /// <summary>
        /// Shows 1-based numbers, so team 0 is displayed as team 1.
        /// </summary>
        public override ITextProvider GetTeamName(int team)
            => Strings.KeyStringFmt("GameSetupScreen/TeamFmt", team + 1);

        /// <summary>
        /// Argument order matters: the perimeter radius comes before initToMax and fog of war, and
        /// the shrinking flag comes before the fleet distance.
        /// </summary>
        public override MPGameInit CreateMPGameInit(List<MPPlayerInit> players, ulong randSeed)
            => new TeamVersusInit(
                players, randSeed, _gameSpeed.Value.Speed,
                (Halfling.Timing.Time)_timeLimit.Value.Seconds,
                _victoryCondition.Value.DestructionGoal,
                _perimeterDistance.Value.Radius,
                _initToMax.Value, _fogOfWar.Value,
                _shrinkingPerimeter.Value,
                _fleetDistance.Value.Distance);

        /// <summary>
        /// Adds a team preview on top of the free-for-all choices.
        /// </summary>
        protected override ShipPreviewMode[] GetShipPreviewModes()
            => new[] { ShipPreviewMode.Off, ShipPreviewMode.All, ShipPreviewMode.Team };
    }
}
