using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Mods;
using Halfling;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes.Pvp.Domination
{
	[MPGameModeConfig("Domination", "DominationModeConfig/Name", "DominationModeConfig/Description", SortOrder = 2)]
	class DominationMPModeConfigGui : PvpMPModeConfigGui
	{
		const Features FEATURES = Features.Breaker
			| Features.Funds
			| Features.TimeLimit
			| Features.PerimeterDistance
			| Features.InitToMax
			| Features.FogOfWar
			| Features.FriendlyFire
			;

		readonly Wrapper<int> _mapStyleIndex;
		readonly Wrapper<int> _maxFleetValue;
		readonly Wrapper<int> _minShipValue;

		readonly Wrapper<int> _basicIncome;
		readonly Wrapper<int> _cpIncome;

		protected readonly Wrapper<bool> _allowChangeShips;
		protected readonly Wrapper<bool> _allowModifyShips;
		protected readonly Wrapper<bool> _allowRepairShips;

		public override ISprite Icon => Rules.Icon;
		public override bool AllowAIPlayers => false;

		public DominationModeRules Rules => GameApp.Rules.DominationMode;


		public DominationMPModeConfigGui(IGameInfo gameInfo)
			: base(gameInfo, "DominationModeConfig", "Domination", FEATURES)
		{
			// The list values are the indexes 0 to MapStyles.Length-1, shown by each style's name
			// and description keys.
			_mapStyleIndex = CreateSyncedDropList(Strings.KeyString("DominationModeConfig/MapStyle"), Strings.KeyString("DominationModeConfig/MapStyleTip"),
				Enumerable.Range(0, Rules.MapStyles.Length).ToList(), 0, i => Rules.MapStyles[i].NameKey, nameof(DominationInit.MapStyleIndex), (_, _) =>
				{
					InvokeTeamsChanged();
				}, descriptionFormatter: i => Rules.MapStyles[i].DescriptionKey,
				listWidth: 150);

			// Maximum fleet value must be at least 1 and starts at 500000, while the minimum ship
			// value may be 0; both feed the range in GetShipValueRange.
			_maxFleetValue = CreateSyncedNumberBox(Strings.KeyString("DominationModeConfig/MaxFleetValue"), Strings.KeyString("DominationModeConfig/MaxFleetValueTip"),
				1, int.MaxValue, 500000, nameof(DominationInit.MaxFleetValue), onValueChanged: (_, _) => InvokeShipValueRangeChanged(),
				subOrder: 350, formatter: value => value.ToXmlMoneyString());

			_minShipValue = CreateSyncedNumberBox(Strings.KeyString("DominationModeConfig/MinShipValue"), Strings.KeyString("DominationModeConfig/MinShipValueTip"),
				0, int.MaxValue, 0, nameof(DominationInit.MinShipValue), onValueChanged: (_, _) => InvokeShipValueRangeChanged(),
				subOrder: 351, formatter: value => value.ToXmlMoneyString());

			// Both income boxes accept values from 1 up to int.MaxValue and default to 10000;
			// subOrder places them among the base panel's controls.
			_cpIncome = CreateSyncedNumberBox(Strings.KeyString("DominationModeConfig/CapturePointIncome"), Strings.KeyString("DominationModeConfig/CapturePointIncomeTip"),
				1, int.MaxValue, 10000, nameof(DominationInit.CapturePointIncome), subOrder: 425, formatter: value => value.ToXmlMoneyString());

			_basicIncome = CreateSyncedNumberBox(Strings.KeyString("DominationModeConfig/BasicIncome"), Strings.KeyString("DominationModeConfig/BasicIncomeTip"),
				1, int.MaxValue, 10000, nameof(DominationInit.BasicIncome), subOrder: 450, formatter: value => value.ToXmlMoneyString());

			_allowChangeShips = CreateSyncedToggleButton(Strings.KeyString("DominationModeConfig/AllowChangeShips"), Strings.KeyString("DominationModeConfig/AllowChangeShipsTip"),
				true, nameof(DominationInit.AllowChangeShips), subOrder: 850);

			_allowModifyShips = CreateSyncedToggleButton(Strings.KeyString("DominationModeConfig/AllowModifyShips"), Strings.KeyString("DominationModeConfig/AllowModifyShipsTip"),
				true, nameof(DominationInit.AllowModifyShips), subOrder: 851);

			_allowRepairShips = CreateSyncedToggleButton(Strings.KeyString("DominationModeConfig/AllowRepairShips"),
				Strings.KeyString("DominationModeConfig/AllowRepairShipsTip"), true, nameof(DominationInit.AllowRepairShips), subOrder: 852,
				onlySelectableWhen: () => !_allowModifyShips.Value);

			// We won't be able to change it if the modify setting won't allow modifications, so lets visually disable it so they understand why.
			var fakeRepairToggle = new ToggleButton();
			fakeRepairToggle.SelfInputActive = false;
			fakeRepairToggle.SelfActive = false;
			fakeRepairToggle.TextProvider = Strings.KeyString("DominationModeConfig/AllowRepairShips");
			fakeRepairToggle.ToolTips.InputDisabledTextProvider = Strings.KeyString("DominationModeConfig/ForceAllowRepairShipsTip");
			fakeRepairToggle.IsSelected = true;
			// It is added with the same subOrder, 852, as the real repair toggle, so it sits in
			// the same place in the rules box.
			AddInSortedOrder(_rulesBox, fakeRepairToggle, 852);

			this.BeforeInputWhileActive((a, b) => fakeRepairToggle.SelfActive = _allowModifyShips.Value);
		}


		/// <summary>
		/// For example, a style with Teams = 2 gives two teams.
		/// </summary>
		public override int GetTeamCount() => Rules.MapStyles[_mapStyleIndex.Value].Teams;


		public override int GetMaxShipsForPlayer(IPlayerInfo player) => 5;


		/// <summary>
		/// Every player and ship index gets the same range, from the minimum ship value up to the
		/// whole-fleet maximum.
		/// </summary>
		public override Range<int> GetShipValueRange(IPlayerInfo player, int shipIndex) => new(_minShipValue.Value, _maxFleetValue.Value);


		public override int GetPlayerRemainingFunds(IPlayerInfo player) => int.MaxValue; // we're basically using it as a toggle here


		/// <summary>
		/// Without shared funds, the funds value is split evenly among the players on this player's
		/// team. A player missing from the game's list is still counted, so a player who is joining
		/// sees their future share. For example, 90000 funds with two listed teammates plus a
		/// joining player gives 30000 each, and integer division drops any remainder.
		/// </summary>
		public override string GetPlayerRemainingFundsText(IPlayerInfo player, out ITextProvider tooltip)
		{
			tooltip = Strings.KeyString("DominationModeConfig/StartingFundsTip");

			int funds = _funds.Value;
			if (!_shareTeamFunds.Value)
			{
				int teammates = _gameInfo.Players.Count(p => p.Team == player.Team);
				if (!_gameInfo.Players.Contains(player)) teammates++;
				funds /= teammates;
			}

			return Strings.FormatText("DominationModeConfig/StartingFundsFmt", funds);
		}


		public override MPGameInit CreateMPGameInit(List<Game.Multiplayer.MPPlayerInit> players, ulong randSeed)
		{
			int teams = GetTeamCount();
			if (!ShowTeams(players, teams))
			{
				// Ignore teams if there isn't at least two people on the same team
				teams = 0;
			}
			
			// The arguments must follow the DominationInit constructor's order exactly, because
			// many of them are ints and bools of the same type. PerimeterDistance comes from the
			// mode rules rather than from a lobby control.
			return new DominationInit(players, randSeed, teams,
				_gameSpeed.Value.Speed, _gameSpeedControl.Value,
				_timeLimit.Value.Seconds, Rules.PerimeterDistance, _initToMax.Value,
				_fogOfWar.Value, _friendlyFire.Value, _mapStyleIndex.Value, _maxFleetValue.Value, _minShipValue.Value,
				_funds.Value, _basicIncome.Value, _cpIncome.Value, _shareTeamFunds.Value,
				_allowChangeShips.Value, _allowModifyShips.Value, _allowRepairShips.Value, _allowIllegalShips.Value);
		}


		/// <summary>
		/// Checks teams 0 to teams-1 for one that has more than one player; it returns false when
		/// teams is 0.
		/// </summary>
		private static bool ShowTeams(List<Game.Multiplayer.MPPlayerInit> players, int teams)
		{
			for (int team = 0; team < teams; team++)
			{
				if (players.Count(p => p.Team == team) > 1)
					return true;
			}
			return false;
		}


		protected override PvpModeRules GetPvpModeRules() => Rules;
	}
}
