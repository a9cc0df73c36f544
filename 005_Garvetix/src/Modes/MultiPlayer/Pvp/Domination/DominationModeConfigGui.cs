/*
 * Defines the lobby settings for Domination on top of the shared PvP controls, adding synced
 * controls for map style, fleet value cap, the two incomes and ship changing. Team count follows
 * the chosen map style, so changing the style raises the teams-changed notification. The fleet cap
 * answers every ship value query, so editing it raises the ship value notification. When the match
 * starts, CreateMPGameInit reads every control, including those the base class keeps, into a
 * DominationInit.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Halfling;
using Halfling.Events;
using Halfling.Graphics;
using Halfling.Gui.Components.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes.MultiPlayer.Pvp.Domination
{
    [MPGameModeConfig("Domination", "DominationModeConfig/Name", "DominationModeConfig/Description", SortOrder = 2)]
    internal class DominationModeConfigGui : PvpModeConfigGui
    {
        /// <summary>
        /// Complement of the five listed flags, so every other base feature stays on; AI players
        /// are refused again through AllowAIPlayers.
        /// </summary>
        private const Features FEATURES = ~(Features.AIPlayers | Features.MaxShips | Features.MaxShipValue | Features.Perimeter | Features.ShrinkingPerimeter);

        private readonly Wrapper<int> _mapStyleIndex;
        private readonly Wrapper<int> _maxFleetValue;
        private readonly Wrapper<int> _basicIncome;
        private readonly Wrapper<int> _cpIncome;
        protected readonly Wrapper<bool> _allowChangeShips;

        public override ISprite Icon { get { return Rules.Icon; } }
        public override bool AllowAIPlayers { get { return false; } }
        public DominationModeRules Rules { get { return GameApp.Rules.DominationMode; } }

        public DominationModeConfigGui(IGameInfo gameInfo) : base(gameInfo, "DominationModeConfig", "Domination", FEATURES)
        {
            // Each nameof ties a control's sync key to the DominationInit field of the same name,
            // so renaming a field changes the key. The drop list offers every map style index,
            // starting at 0.
            _mapStyleIndex = CreateSyncedDropList(
                Strings.KeyString("DominationModeConfig/MapStyle"),
                Strings.KeyString("DominationModeConfig/MapStyleTip"),
                new List<int>(Enumerable.Range(0, Rules.MapStyles.Length)),
                0,
                i => Rules.MapStyles[i].NameKey,
                nameof(DominationInit.MapStyleIndex),
                (sender, e) => { InvokeTeamsChanged(); },
                i => Rules.MapStyles[i].DescriptionKey,
                150);
            // Ranges from 1 to int.MaxValue with a default of 500000, shown as money.
            _maxFleetValue = CreateSyncedNumberBox(
                Strings.KeyString("DominationModeConfig/MaxFleetValue"),
                Strings.KeyString("DominationModeConfig/MaxFleetValueTip"),
                1,
                int.MaxValue,
                500000,
                nameof(DominationInit.MaxFleetValue),
                (sender, e) => { InvokeMaxShipValueChanged(); },
                350,
                textValueConverter: value => value.ToXmlMoneyString());
            // Both incomes default to 10000 and raise no notification when edited.
            _cpIncome = CreateSyncedNumberBox(
                Strings.KeyString("DominationModeConfig/CapturePointIncome"),
                Strings.KeyString("DominationModeConfig/CapturePointIncomeTip"),
                1,
                int.MaxValue,
                10000,
                nameof(DominationInit.CapturePointIncome),
                null,
                425,
                textValueConverter: value => value.ToXmlMoneyString());
            _basicIncome = CreateSyncedNumberBox(
                Strings.KeyString("DominationModeConfig/BasicIncome"),
                Strings.KeyString("DominationModeConfig/BasicIncomeTip"),
                1,
                int.MaxValue,
                10000,
                nameof(DominationInit.BasicIncome),
                null,
                450,
                textValueConverter: value => value.ToXmlMoneyString());
            _allowChangeShips = CreateSyncedToggleButton(
                Strings.KeyString("DominationModeConfig/AllowChangeShips"),
                Strings.KeyString("DominationModeConfig/AllowChangeShipsTip"),
                true,
                nameof(DominationInit.AllowChangeShips),
                null,
                850);
        }

        public override int GetTeamCount()
        {
            return Rules.MapStyles[_mapStyleIndex.Value].Teams;
        }

        public override int GetMaxShipsForPlayer(IPlayerInfo player)
        {
            // Fixed at five ships for every player, independent of any setting.
            return 5;
        }

        public override int GetMaxShipValue(IPlayerInfo player, int shipIndex)
        {
            // The same fleet cap for every player and every ship index.
            return _maxFleetValue.Value;
        }

        public override int GetPlayerRemainingFunds(IPlayerInfo player)
        {
            return int.MaxValue;
        }

        public override string GetPlayerRemainingFundsText(IPlayerInfo player, out ITextProvider tooltip)
        {
            tooltip = Strings.KeyString("DominationModeConfig/StartingFundsTip");
            // With shared funds the whole team amount is shown. Otherwise it is split by integer
            // division among the player's team, counting the player even before they are listed:
            // 30000 with two listed teammates and an unlisted player gives 10000. The divisor is
            // never zero, as a listed player counts themselves.
            var totalFunds = _funds.Value;
            if (!_shareTeamFunds.Value) {
                var numPlayers = _gameInfo.Players.Count(p => p.Team == player.Team);
                if (!_gameInfo.Players.Contains(player)) {
                    numPlayers++;
                }
                totalFunds /= numPlayers;
            }
            return Strings.FormatText("DominationModeConfig/StartingFundsFmt", totalFunds);
        }

        public override MPGameInit CreateMPGameInit(List<MPPlayerInit> players, ulong randSeed)
        {
            // Teams fall back to 0 unless some team below the style's count has two or more
            // players: with two teams and one player on each, teams becomes 0.
            var teams = GetTeamCount();
            if (!ShowTeams(players, teams)) {
                teams = 0;
            }

            // Perimeter distance is taken from the rules rather than a control; speed, time limit,
            // fog, friendly fire, funds, fund sharing and illegal ships come from base-class
            // controls.
            return new DominationInit(
                players,
                randSeed,
                teams,
                _gameSpeed.Value.Speed,
                _timeLimit.Value.Seconds,
                Rules.PerimeterDistance,
                _initToMax.Value,
                _fogOfWar.Value,
                _friendlyFire.Value,
                _mapStyleIndex.Value,
                _maxFleetValue.Value,
                _funds.Value,
                _basicIncome.Value,
                _cpIncome.Value,
                _shareTeamFunds.Value,
                _allowChangeShips.Value,
                _allowIllegalShips.Value);
        }

        private static bool ShowTeams(List<MPPlayerInit> players, int teams)
        {
            // Only team indices 0 to teams - 1 are counted; players with other team numbers are
            // ignored.
            for (var i = 0; i < teams; i++) {
                if (players.Count(p => p.Team == i) > 1) {
                    return true;
                }
            }
            return false;
        }

        protected override PvpModeRules GetPvpModeRules()
        {
            // Supplies the Domination rules wherever the PvP base asks for its rules.
            return Rules;
        }
    }
}
