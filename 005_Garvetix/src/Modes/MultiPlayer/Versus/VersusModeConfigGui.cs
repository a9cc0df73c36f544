/*
 * Builds the settings panel for a versus match and answers the lobby's rule queries from the
 * values chosen in it. The constructor creates each control through base-class helpers. Each
 * helper call gets localization keys built from keyStringGroup, a config key, a default value and,
 * for some controls, a callback that raises a base-class change notification. The query overrides
 * then read the returned wrappers' current Value, so they always reflect the latest setting.
 * Subclasses supply Rules and the offered preview modes. Both are read inside this constructor, so
 * they must already work before the subclass constructor body runs.
 */
using Halfling.Collections;
using Halfling.Events;
using Halfling.Gui.Components.Text;
using Garvetix.Localization;
using Garvetix.Ships;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes.MultiPlayer.Versus
{
    internal abstract class VersusModeConfigGui : MPGameModeConfigGui
    {
        /// <summary>
        /// Each wrapper is returned by one CreateSynced* call below. Query methods read its Value
        /// on every call instead of caching it.
        /// </summary>
        protected readonly Halfling.Wrapper<int> _maxPlayers;
        protected readonly Halfling.Wrapper<Simulation.GameSpeed> _gameSpeed;
        protected readonly Halfling.Wrapper<int> _maxShips;
        protected readonly Halfling.Wrapper<int> _funds;
        protected readonly Halfling.Wrapper<int> _maxShipValue;
        protected readonly Halfling.Wrapper<ShipPreviewMode> _shipPreviewMode;
        protected readonly Halfling.Wrapper<TimeLimit> _timeLimit;
        protected readonly Halfling.Wrapper<VictoryCondition> _victoryCondition;
        protected readonly Halfling.Wrapper<bool> _initToMax;
        protected readonly Halfling.Wrapper<bool> _fogOfWar;
        protected readonly Halfling.Wrapper<bool> _allowObservers;
        protected readonly Halfling.Wrapper<bool> _allowIllegalShips;


        /// <summary>
        /// Decides whose ships CanSeePlayerShips reveals. The dropdown label key is built from the
        /// member name, so renaming a member changes which localization key is looked up.
        /// </summary>
        protected enum ShipPreviewMode
        {
            Off  = 0,
            Team = 1,
            All  = 2
        }


        /// <summary>
        /// Called from this constructor, so an override must not depend on subclass fields set
        /// later. The dropdown default is ShipPreviewMode.Off whatever this array contains.
        /// </summary>
        protected abstract ShipPreviewMode[] GetShipPreviewModes();
        /// <summary>
        /// Read in this constructor for TimeLimits and VictoryConditions, and later by IsShipLegal
        /// for AllowedShipClasses.
        /// </summary>
        public  abstract VersusModeRules     Rules { get; }

        public override int   MaxPlayers => _maxPlayers.Value;
        /// <summary>
        /// Exposes the numeric multiplier of the selected speed entry, not the entry itself.
        /// </summary>
        public override float GameSpeed  => _gameSpeed.Value.Speed;

        protected VersusModeConfigGui(IGameInfo gameInfo, string keyStringGroup) :
            base(gameInfo)
        {
            // Enumerable.Range(2, 7) yields 2 through 8, so the default of 8 is the largest
            // choice. Changes are forwarded with their event args to InvokeMaxPlayersChanged.
            _maxPlayers = CreateSyncedDropList(Strings.KeyString($"{keyStringGroup}/MaxPlayers"),
                                               Strings.KeyString($"{keyStringGroup}/MaxPlayersTip"),
                                               new List<int>(Enumerable.Range(2, 7)),
                                               defaultValue:  8,
                                               textProviderFn: i => new SimpleTextProvider(i.ToString()),
                                               configKeyString:        "MaxPlayers",
                                               extraValueChangedEvent: (sender, e) => InvokeMaxPlayersChanged(e),
                                               preferMaxDropSize:      100);

            // The default is the entry whose Speed equals exactly 1.0f.
            _gameSpeed = CreateSyncedDropList(Strings.KeyString($"{keyStringGroup}/GameSpeed"),
                                              Strings.KeyString($"{keyStringGroup}/GameSpeedTip"),
                                              GameApp.Rules.Simulation.GameSpeeds,
                                              defaultValue:      GameApp.Rules.Simulation.GameSpeeds.Find(gs => gs.Speed.Equals(1.0f)),
                                              textProviderFn:    gs => gs.LongNameKey,
                                              configKeyString:   "GameSpeed",
                                              preferMaxDropSize: 200,
                                              inlineTitle:       true);

            // Range(1, 5) gives 1 through 5 ships. Both notifications fire because GetMaxShipValue
            // and IsShipLegal switch their per-ship cap on whether this value is above 1.
            _maxShips = CreateSyncedDropList(Strings.KeyString($"{keyStringGroup}/MaxShips"),
                                             Strings.KeyString($"{keyStringGroup}/MaxShipsTip"),
                                             new List<int>(Enumerable.Range(1, 5)),
                                             defaultValue: 1,
                                             textProviderFn: i => new SimpleTextProvider(i.ToString()),
                                             configKeyString:        "MaxShips",
                                             extraValueChangedEvent: (_, _) =>
                                             {
                                                 InvokeMaxShipsChanged();
                                                 InvokeMaxShipValueChanged();
                                             },
                                             preferMaxDropSize: 300,
                                             inlineTitle:       true);

            // Accepts 1 to Int32.MaxValue, defaults to 1,000,000, and is displayed as a money
            // string. The stored config key is "TeamFunds".
            _funds = CreateSyncedNumberBox(Strings.KeyString($"{keyStringGroup}/Funds"),
                                           Strings.KeyString($"{keyStringGroup}/FundsTip"),
                                           minValue: 1,
                                           maxValue: Int32.MaxValue,
                                           configKeyString: "TeamFunds",
                                           defaultValue: 1_000_000,
                                           extraValueChangedEvent: (_, _) => InvokePlayerFundsChanged(),
                                           preferMaxDropSize: 400,
                                           inlineTitle: true,
                                           valueStringifier: value => Extensions.ToXmlMoneyString(value));

            // Stored under "MaxShipCost". The applicability check mirrors GetMaxShipValue: with a
            // single ship the cap is not used, so the box only applies when _maxShips exceeds 1.
            _maxShipValue = CreateSyncedNumberBox(Strings.KeyString($"{keyStringGroup}/MaxShipValue"),
                                                  Strings.KeyString($"{keyStringGroup}/MaxShipValueTip"),
                                                  minValue: 1,
                                                  maxValue: Int32.MaxValue,
                                                  configKeyString: "MaxShipCost",
                                                  defaultValue: 1_000_000,
                                                  extraValueChangedEvent: (_, _) => InvokeMaxShipValueChanged(),
                                                  preferMaxDropSize: 500,
                                                  inlineTitle: true,
                                                  valueStringifier: value => Extensions.ToXmlMoneyString(value),
                                                  isApplicableIfChecker: () => _maxShips.Value > 1);


            // The default is the first entry flagged IsDefault, and First throws if none is
            // flagged. Labels pass minutes to the format, so an entry with 300 seconds is
            // formatted with 5.
            _timeLimit = CreateSyncedDropList(Strings.KeyString($"{keyStringGroup}/TimeLimit"),
                                              Strings.KeyString($"{keyStringGroup}/TimeLimitTip"),
                                              Rules.TimeLimits,
                                              defaultValue: Rules.TimeLimits.First(tl => tl.IsDefault),
                                              textProviderFn: tl => Strings.KeyStringFmt(tl.NameFmtKey, tl.Seconds / 60f),
                                              configKeyString: "TimeLimit",
                                              preferMaxDropSize: 600,
                                              inlineTitle:       true);

            // Each label key is the group plus "/ShipPreviewModes/" plus the enum name, for
            // example ".../ShipPreviewModes/Team".
            _shipPreviewMode =
                CreateSyncedDropList(
                    Strings.KeyString($"{keyStringGroup}/ShipPreviewMode"),
                    Strings.KeyString($"{keyStringGroup}/ShipPreviewModeTip"),
                    GetShipPreviewModes(),
                    defaultValue: ShipPreviewMode.Off,
                    textProviderFn: spm =>
                        Garvetix.Localization.Strings.KeyString($"{keyStringGroup}/ShipPreviewModes/{spm}"),
                    configKeyString:        "ShipPreviewMode",
                    extraValueChangedEvent: (_, _) => InvokeShipPreviewChanged(),
                    preferMaxDropSize:      700,
                    centerAlignMessage:     true);

            // The destruction goal is passed as a percentage, so 0.75 is formatted as 75. The
            // default is the first entry flagged IsDefault.
            _victoryCondition = CreateSyncedDropList(Strings.KeyString($"{keyStringGroup}/VictoryCondition"),
                                                     Strings.KeyString($"{keyStringGroup}/VictoryConditionTip"),
                                                     Rules.VictoryConditions,
                                                     defaultValue:      Rules.VictoryConditions.First(vc => vc.IsDefault),
                                                     textProviderFn: vc => Strings.KeyStringFmt(vc.NameFmtKey,
                                                                                                vc.DestructionGoal * 100),
                                                     configKeyString:   "VictoryCondition",
                                                     preferMaxDropSize: 800,
                                                     inlineTitle:       true,
                                                     centerAlignMessage: true);

            // Defaults to on and has no extra change callback.
            _initToMax =
                CreateSyncedToggleButton(
                    Strings.KeyString($"{keyStringGroup}/InitToMax"),
                    Strings.KeyString($"{keyStringGroup}/InitToMaxTip"),
                    defaultValue:       true,
                    configKeyString: "InitToMax",
                    preferMaxDropSize: 900,
                    inlineTitle: true,
                    centerAlignMessage: true);

            // Defaults to on. Its value is carried to the simulation, where it decides which
            // players get unlimited sight.
            _fogOfWar =
                CreateSyncedToggleButton(
                    Strings.KeyString($"{keyStringGroup}/FogOfWar"),
                    Strings.KeyString($"{keyStringGroup}/FogOfWarTip"),
                    defaultValue:       true,
                    configKeyString: "FogOfWar",
                    preferMaxDropSize: 1000,
                    inlineTitle: true,
                    centerAlignMessage: true);

            // Raises a legality notification because IsShipLegal skips its class and blueprint
            // checks while this is on.
            _allowIllegalShips =
                CreateSyncedToggleButton(
                    Strings.KeyString($"{keyStringGroup}/AllowIllegalShips"),
                    Strings.KeyString($"{keyStringGroup}/AllowIllegalShipsTip"),
                    defaultValue: false,
                    configKeyString: "AllowIllegalShips",
                    extraValueChangedEvent: (_, _) => InvokeShipLegalityChanged(),
                    preferMaxDropSize: 1100,
                    inlineTitle: true,
                    centerAlignMessage: true);

            // Raises a teams notification because CanSeeTeam, and therefore IsCurrentTeamValid,
            // accept team -1 only while this is on.
            _allowObservers =
                CreateSyncedToggleButton(
                    Strings.KeyString($"{keyStringGroup}/AllowObservers"),
                    Strings.KeyString($"{keyStringGroup}/AllowObserversTip"),
                    defaultValue: false,
                    configKeyString: "AllowObservers",
                    extraValueChangedEvent: (_, _) => InvokeTeamsChanged(),
                    preferMaxDropSize: 1200,
                    inlineTitle: true,
                    centerAlignMessage: true);
        }

        /// <summary>
        /// Every player gets the same ship count limit.
        /// </summary>
        public override int GetMaxShipsForPlayer(IPlayerInfo player) => _maxShips.Value;

        /// <summary>
        /// With Team, the result is false when there is no local player; otherwise it compares team
        /// numbers. An enum value outside the three members throws.
        /// </summary>
        public override bool CanSeePlayerShips(IPlayerInfo player)
        {
            switch (_shipPreviewMode.Value)
            {
                case ShipPreviewMode.Off:  return false;
                case ShipPreviewMode.Team: return _gameInfo.LocalPlayer != null && _gameInfo.LocalPlayer.Team == player.Team;
                case ShipPreviewMode.All:  return true;
                default:                   throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The result can go negative. For example, 1,000,000 funds with 1,200,000 of ships gives
        /// -200,000.
        /// </summary>
        public override int GetPlayerRemainingFunds(IPlayerInfo player) => _funds.Value - player.TotalShipValue;

        /// <summary>
        /// With one ship allowed, the per-ship cap is Int32.MaxValue, so only the funds limit
        /// applies. With 3 ships it is _maxShipValue.
        /// </summary>
        public override int GetMaxShipValue(IPlayerInfo player, int shipIndex) =>
            _maxShips.Value <= 1 ? Int32.MaxValue : _maxShipValue.Value;

        /// <summary>
        /// Only team 0 and, when enabled, the observer team -1 are accepted. Any other number is
        /// rejected.
        /// </summary>
        public override bool CanSeeTeam(int team) =>
            team == 0 ||
            // The observer team is only available if observers are enabled
            (team == -1 && _allowObservers.Value);

        /// <summary>
        /// A player sitting in team -1 becomes invalid as soon as observers are switched off.
        /// </summary>
        public override bool IsCurrentTeamValid(IPlayerInfo player) => CanSeeTeam(player.Team);

        /// <summary>
        /// Joining needs a visible team, and an AI player can never take the observer team -1.
        /// </summary>
        public override bool CanPlayerJoinTeam(IPlayerInfo player, int team, bool requestedByHost)
        {
            if (!CanSeeTeam(team)) return false;

            // AI players can't be observers
            if ((team == -1) && player.IsAIPlayer) return false;

            return true;
        }

        /// <summary>
        /// Every team number gets the same label.
        /// </summary>
        public override ITextProvider GetTeamName(int team) =>
            Strings.KeyString("GameSetupScreen/Players");

        /// <summary>
        /// The value cap is checked first, so it applies even when illegal ships are allowed.
        /// UpdateBlueprintValidity is called last, so it only runs for ships whose class ID is in
        /// Rules.AllowedShipClasses.
        /// </summary>
        public override bool IsShipLegal(IPlayerInfo player, int shipIndex, Ship ship)
        {
            if (_maxShips.Value > 1 && ship.TotalBlueprintCost > _maxShipValue.Value) return false;

            if (_allowIllegalShips.Value) return true;
            if (!Rules.AllowedShipClasses.Contains(ship.Rules.IDString)) return false;
            if (!ship.UpdateBlueprintValidity()) return false;

            return true;
        }
    }
}
