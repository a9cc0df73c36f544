/*
 * Builds the lobby settings panel for the build battle mode and turns its values into a
 * BuildBattleInit. The constructor creates synced controls for the victory point limit, capture
 * point income, unlock cost, battle time and perimeter, three toggles, and a funds box and
 * build-time list for each of MAX_ROUNDS rounds. Each per-round control stays visible only while
 * its round index is below the round count implied by the current limit and the number of sides.
 * Changes to teams or players re-clamp the victory point limit. Lobby ship handling is switched
 * off: no ships, unlimited funds and no legal ships.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Collections;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Serialization;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes.Pvp.BuildBattle
{
    [MPGameModeConfig("BuildBattleMode", "BuildBattleModeConfig/Name", "BuildBattleModeConfig/Description", Multiplayer.LobbyType.PvP, SortOrder = 5)]
    class BuildBattleMPModeConfigGui : PvpMPModeConfigGui
    {
        /// <summary>
        /// Shared PvP options turned on for this mode; the mode-specific options are added in the
        /// constructor.
        /// </summary>
        private const PvpMPModeConfigGui.Features FEATURES = Features.Teams | Features.PlayerLimit |
                                                             Features.LockTeams | Features.LossMode |
                                                             Features.Seed | Features.GameSpeed |
                                                             Features.Map | Features.AsteroidDensity |
                                                             Features.NebulasType |
                                                             Features.FogOfWar | Features.FleetDistance |
                                                             Features.FriendlyFire;

        public override ISprite Icon => Rules.Icon;
        public override bool AllowAIPlayers => false;

        public BuildBattleModeRules Rules => GameApp.Rules.BuildBattleMode;

        /// <summary>
        /// Filled in round order by the constructor; a null wrapper is skipped and not added.
        /// </summary>
        private readonly List<Wrapper<int>> _fundsPerRound;
        private readonly Wrapper<int> _additionalUnlockCost;
        private readonly Wrapper<int> _cpIncome;
        private readonly Wrapper<int> _vpLimit;
        private readonly Wrapper<bool> _mirrorTechOfferings;
        private readonly Wrapper<bool> _aiControlledBattles;
        private readonly Wrapper<bool> _allowShipLoading;
        private readonly List<Wrapper<TimeLimit>> _buildTimeLimits;
        private readonly Wrapper<TimeLimit> _battleTimeLimit;
        private readonly Wrapper<PerimeterDistance> _battlePerimeterDistance;

        public BuildBattleMPModeConfigGui(MPModeConfigGui.IGameInfo gameInfo) : base(gameInfo, "BuildBattleModeConfig", "BuildBattle", FEATURES)
        {
            // Range 1–7, default 3. Every edit is passed through ClampToMaxVictoryPointsForTeams,
            // so a value above the cap for the current side count is pulled back down.
            this._vpLimit = this.CreateSyncedNumberBox(Strings.KeyString("BuildBattleModeConfig/VictoryPointLimit"), Strings.KeyString("BuildBattleModeConfig/VictoryPointLimitTip"), 1, 7, 3, "VictoryPointLimit", (sender, e) =>
            {
                ClampToMaxVictoryPointsForTeams();
            }, 424, true, false, null, null, null, true);
            this._cpIncome = this.CreateSyncedNumberBox(Strings.KeyString("BuildBattleModeConfig/CapturePointIncome"), Strings.KeyString("BuildBattleModeConfig/CapturePointIncomeTip"), 1, int.MaxValue, 2000, "CapturePointIncome", null, 425, true, false, (int value) => value.ToXmlCostString(), null, null, true);
            this._fundsPerRound = new List<Wrapper<int>>();
            // r copies the loop variable because a for-loop variable is shared across iterations,
            // so without the copy every visibility lambda would read the final value. Labels use
            // round+1 so they show a 1-based round number.
            for (int round = 0; round < BuildBattleInit.MAX_ROUNDS; round++)
            {
                int r = round;
                Wrapper<int> fundsWrapper = this.CreateSyncedNumberBox(Strings.KeyStringFmt("BuildBattleModeConfig/FundsPerRound", round + 1), Strings.KeyStringFmt("BuildBattleModeConfig/FundsPerRoundTip", round + 1), 1, int.MaxValue, 100000, $"FundsInRound{round}", null, 450, true, false, (int value) => value.ToXmlCostString(), () => ShowForSelectedVictoryPointLimit(r), null, true);
                if (fundsWrapper is not null)
                    this._fundsPerRound.Add(fundsWrapper);
            }
            // Unlike the other costs, the minimum is 0, so extra unlocks can be made free.
            this._additionalUnlockCost = this.CreateSyncedNumberBox(Strings.KeyString("BuildBattleModeConfig/AdditionalUnlockCost"), Strings.KeyString("BuildBattleModeConfig/AdditionalUnlockCostTip"), 0, int.MaxValue, 5000, "AdditionalUnlockCost", null, 452, true, false, value => value.ToXmlCostString(), null, null, true);
            this._buildTimeLimits = new List<Wrapper<TimeLimit>>();
            for (int round = 0; round < BuildBattleInit.MAX_ROUNDS; round++)
            {
                int r = round;
                // The default entry is the first TimeLimit flagged IsDefault, and First throws if
                // none is flagged. Labels show minutes as Seconds/60f, so 300 seconds is formatted
                // as 5.
                Wrapper<TimeLimit> bl = this.CreateSyncedDropList(Strings.KeyStringFmt("BuildBattleModeConfig/BuildTimeLimit", round + 1), Strings.KeyStringFmt("BuildBattleModeConfig/BuildTimeLimitTip", round + 1), this.Rules.TimeLimits, this.Rules.TimeLimits.First(tl => tl.IsDefault), tl => Strings.KeyStringFmt(tl.NameFmtKey, tl.Seconds / 60f), $"BuildTimeLimit{round}", null, null, 600, true, false, null, () => ShowForSelectedVictoryPointLimit(r), null, true);
                if (bl is not null)
                    this._buildTimeLimits.Add(bl);
            }
            this._battleTimeLimit = this.CreateSyncedDropList(Strings.KeyString("BuildBattleModeConfig/BattleTimeLimit"), Strings.KeyString("BuildBattleModeConfig/BattleTimeLimitTip"), this.Rules.TimeLimits, this.Rules.TimeLimits.First(tl => tl.IsDefault), tl => Strings.KeyStringFmt(tl.NameFmtKey, tl.Seconds / 60f), $"BattleTimeLimit", null, null, 601, true, false, null, null, null, true);
            // The chosen entry's Radius becomes the perimeterDistance passed to BuildBattleInit.
            this._battlePerimeterDistance = this.CreateSyncedDropList(Strings.KeyString("BuildBattleModeConfig/PerimeterDistance"), Strings.KeyString("BuildBattleModeConfig/PerimeterDistanceTip"), this.Rules.PerimeterDistances, this.Rules.PerimeterDistances.First(pd => pd.IsDefault), pd => Strings.KeyStringFmt(pd.NameFmtKey, pd.Radius), $"PerimeterDistance", null, null, 820, true, false, null, null, null, true);
            // The three toggles below all default to off.
            this._mirrorTechOfferings = this.CreateSyncedToggleButton(Strings.KeyString("BuildBattleModeConfig/MirrorTechOfferings"), Strings.KeyString("BuildBattleModeConfig/MirrorTechOfferingsTip"), false, "MirrorTechOfferings", null, 840, true, false, null, null, null, true);
            this._aiControlledBattles = this.CreateSyncedToggleButton(Strings.KeyString("BuildBattleModeConfig/AIControlledBattles"), Strings.KeyString("BuildBattleModeConfig/AIControlledBattlesTip"), false, "AIControlledBattles", null, 860, true, false, null, null, null, true);
            this._allowShipLoading = this.CreateSyncedToggleButton(Strings.KeyString("BuildBattleModeConfig/AllowShipLoading"), Strings.KeyString("BuildBattleModeConfig/AllowShipLoadingTip"), false, "AllowShipLoading", null, 880, true, false, null, null, null, true);

            // Changing the team count changes the victory point cap, so the current limit is
            // clamped again.
            this.TeamsChanged += (_, _) =>
            {
                this.ClampToMaxVictoryPointsForTeams();
            };
            // Player joins and leaves change the cap when playing without teams, so these handlers
            // are hooked only when IsPrototype is false.
            if (!this._gameInfo.IsPrototype)
            {
                this._gameInfo.PlayerAdded += (_, _) =>
                {
                    this.ClampToMaxVictoryPointsForTeams();
                };
                this._gameInfo.PlayerRemoved += (_, _) =>
                {
                    this.ClampToMaxVictoryPointsForTeams();
                };
            }
        }

        /// <summary>
        /// Ships are not picked in the lobby, so no player gets ship slots.
        /// </summary>
        public override int GetMaxShipsForPlayer(MPModeConfigGui.IPlayerInfo player)
        {
            return 0;
        }
        public override bool CanAssignPlayerShips(MPModeConfigGui.IPlayerInfo player) => false;
        public override bool CanPlayerAssignShips(MPModeConfigGui.IPlayerInfo fromPlayer, MPModeConfigGui.IPlayerInfo forPlayer) => false;
        public override bool CanSeePlayerShips(MPModeConfigGui.IPlayerInfo player) => false;

        /// <summary>
        /// With unlimited funds and a 0–MaxValue value range, lobby budget checks never restrict
        /// anyone.
        /// </summary>
        public override int GetPlayerRemainingFunds(MPModeConfigGui.IPlayerInfo player) => int.MaxValue;
        public override Range<int> GetShipValueRange(MPModeConfigGui.IPlayerInfo player, int shipIndex) => new Range<int>(0, int.MaxValue);

        /// <summary>
        /// Team 0 is always visible, even when GetTeamCount() is 0. Team -5 is visible only when
        /// _allowObservers exists and is on. Any other value outside 0..count-1 is hidden.
        /// </summary>
        public override bool CanSeeTeam(int team)
        {
            if (team == 0)
                return true;
            if (team >= 0 && team < this.GetTeamCount())
                return true;
            if (team == -5)
                return this._allowObservers != null && this._allowObservers.Value;

            return false;
        }
        public override bool IsCurrentTeamValid(MPModeConfigGui.IPlayerInfo player) => this.CanSeeTeam(player.Team);
        /// <summary>
        /// Locked teams still let the host move players; a hidden team is always refused.
        /// </summary>
        public override bool CanPlayerJoinTeam(MPModeConfigGui.IPlayerInfo player, int team, bool requestedByHost)
        {
            if (!this.CanSeeTeam(team))
                return false;

            return !this._lockTeams.Value || requestedByHost;
        }
        public override bool IsShipLegal(MPModeConfigGui.IPlayerInfo player, int shipIndex, Ship ship) => false;
        public override bool CanPlayerReady(MPModeConfigGui.IPlayerInfo player) => true;
        public override int GetNotReadyTeam(MPModeConfigGui.IPlayerInfo player) => player.Team;

        /// <summary>
        /// If no team has more than one player, teams becomes 0, and BuildBattleInit then counts
        /// non-observer players as the sides. Example: 2 teams with one player each give 0.
        /// </summary>
        public override GameInit CreateMPGameInit(List<MPPlayerInit> players, ulong randSeed)
        {
            int teams = this.GetTeamCount();
            if (!ShowTeams(players, teams))
                teams = 0;

            // Only as many entries as _buildTimeLimits holds are copied; the rest keep their
            // default value.
            Time[] buildTimeLimits = new Time[BuildBattleInit.MAX_ROUNDS];
            for (int round = 0; round < this._buildTimeLimits.Count; round++)
            {
                buildTimeLimits[round] = this._buildTimeLimits[round].Value.Seconds;
            }
            var fundsPerRound = new int[BuildBattleInit.MAX_ROUNDS];
            for (int round = 0; round < fundsPerRound.Length; round++)
            {
                fundsPerRound[round] = this._fundsPerRound[round].Value;
            }
            
            // Asteroid density and nebula type are passed as indexes into the rule lists, not as
            // the selected objects.
            return new BuildBattleInit(players, randSeed, teams, buildTimeLimits, this._battleTimeLimit.Value.Seconds,
                Algorithms.IndexOf(this.Rules.AsteroidDensities, this._asteroidDensity.Value), Algorithms.IndexOf(this.Rules.NebulasTypes, this._nebulasType.Value),
                this._gameSpeed.Value.Speed, this._battlePerimeterDistance.Value.Radius, this._fogOfWar.Value, this._fleetDistance.Value.Distance, this._friendlyFire.Value,
                fundsPerRound, this._additionalUnlockCost.Value, this._cpIncome.Value, this._vpLimit.Value,
                this._mirrorTechOfferings.Value, this._aiControlledBattles.Value, this._allowShipLoading.Value);
        }

        /// <summary>
        /// Returns true once any team index in 0..teams-1 holds two or more players; with teams 0
        /// the loop never runs, so the result is false.
        /// </summary>
        private static bool ShowTeams(List<MPPlayerInit> players, int teams)
        {
            for (int team = 0; team < teams; team++)
            {
                if (players.Count(p => p.Team == team) > 1)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same sides*(limit-1)+1 round count as GetMaxRoundsThisGame. Without teams it
        /// counts every entry in _gameInfo.Players. Example: limit 3 with 4 players shows rounds
        /// 0–8, because i &lt; 9.
        /// </summary>
        private bool ShowForSelectedVictoryPointLimit(int i)
        {
            if (this.GetTeamCount() == 0)
                return i < (this._vpLimit.Value - 1) * this._gameInfo.Players.Count() + 1;
            else
                return i < (this._vpLimit.Value - 1) * this._teams.Value.TeamCount + 1;
        }

        /// <summary>
        /// Only lowers the limit, never raises it. Example: limit 7 with 3 teams becomes min(7, 5)
        /// = 5; with no teams and 6 players it becomes 3.
        /// </summary>
        private void ClampToMaxVictoryPointsForTeams()
        {
            if (this.GetTeamCount() == 0)
            {
                this._vpLimit.Value = Mathx.Min(this._vpLimit.Value, BuildBattleInit.GetMaxVictoryPointsForTeams(this._gameInfo.Players.Count()));
            }
            else
            {
                this._vpLimit.Value = Mathx.Min(this._vpLimit.Value, BuildBattleInit.GetMaxVictoryPointsForTeams(_teams.Value.TeamCount));
            }
        }

        protected override PvpModeRules GetPvpModeRules()
        {
            return Rules;
        }
    }
}
