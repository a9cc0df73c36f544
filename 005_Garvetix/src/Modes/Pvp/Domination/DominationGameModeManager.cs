/*
 * Runs a team PvP mode where each player keeps up to five ship designs, buys copies of them with
 * credits, and earns income from capture points. Player actions never change state directly:
 * button handlers enqueue networked inputs, and each input's Execute later edits the per-player
 * ship list in Init and tells the simulation mode to refresh, spawn or drop ships. Funds enter
 * through AddTeamIncome, which also keeps the running income totals shown on the scoreboard.
 * Spendable money is capped by the room left under the fleet value limit. Update re-checks that
 * cap on every call to enable the buy buttons and rewrite the fleet value label.
 */
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Simulation;
using Garvetix.GalaxyMap;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Halfling;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Components.Children;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling.Gui.Components.ToolTips;
using Halfling.Network;
using Garvetix.Game.Gui;
using Halfling.Graphics.Text;

namespace Garvetix.Modes.Pvp.Domination
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "DominationMode")]
	class DominationGameModeManager : PvpGameModeManager
	{

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "SetShip_Domination")]
		class MPSetShipInput : MPInput
		{
			[Serialize]
			public int ShipIndex;
			[Serialize]
			public byte[] ShipData;
			[Serialize]
			public string? ShipName;
			[Serialize]
			public byte[]? IconData;

			public MPSetShipInput(int shipIndex, byte[] shipData, string? shipName, byte[]? iconData)
			{
				ShipIndex = shipIndex;
				ShipData = shipData;
				ShipName = shipName;
				IconData = iconData;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				DominationGameModeManager mode = (DominationGameModeManager)game.Mode;
				MPPlayerInit ply = mode.Init.Players[playerIndex];
				int count = ply.Ships.Count;
				// Clamping to the count turns any index past the end into an append. For example,
				// with 2 ships an index of int.MaxValue becomes 2 and adds a third ship; with 5
				// ships it becomes 5 and is rejected by the five-slot limit below.
				int index = Mathx.Min(ShipIndex, count);
				if (index < 0 || index >= 5)
					return;
				int ship_cost;
				// Only the cost is taken from the design's metrics; it is stored with the ship so
				// purchases and button states can check it without reloading the design.
				using (MemoryStream stream = new MemoryStream(ShipData))
					Ship.LoadMetrics(stream, out _, null, null, out ship_cost, out _, out _, out _);
				if (index < ply.Ships.Count)
					ply.Ships[index] = new MPShipInit(ShipData, IconData, ShipName, ship_cost);
				else
					ply.Ships.Add(new MPShipInit(ShipData, IconData, ShipName, ship_cost));
				// The list has already changed here, so the simulation re-reads the design for
				// this slot.
				mode.SimMode.RefreshCachedShip(playerIndex, index);
				// Only the local player's slots have buttons, so other players' changes need no
				// GUI refresh.
				if (playerIndex == game.LocalPlayerIndex)
					mode.RefreshShipButtons();
			}
		}

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "RemoveShip_Domination")]
		class MPRemoveShipInput : MPInput
		{
			[Serialize]
			public int ShipIndex;

			public MPRemoveShipInput(int shipIndex)
			{
				ShipIndex = shipIndex;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				DominationGameModeManager mode = (DominationGameModeManager)game.Mode;
				MPPlayerInit ply = mode.Init.Players[playerIndex];
				// Out-of-range indices are ignored. Removing shifts later ships down one slot, and
				// the simulation is told the removed index only after the list has shrunk.
				if (ShipIndex >= 0 && ShipIndex < ply.Ships.Count)
				{
					ply.Ships.RemoveAt(ShipIndex);
					mode.SimMode.OnShipRemoved(playerIndex, ShipIndex);
					if (playerIndex == game.LocalPlayerIndex)
						mode.RefreshShipButtons();
				}
			}
		}

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "BuyShip_Domination")]
		class MPBuyShipInput : MPInput
		{
			[Serialize]
			public int ShipIndex;

			public MPBuyShipInput(int shipIndex)
			{
				ShipIndex = shipIndex;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				DominationGameModeManager mode = (DominationGameModeManager)game.Mode;
				MPPlayerInit ply = mode.Init.Players[playerIndex];
				if (ShipIndex < 0 || ShipIndex >= ply.Ships.Count)
					return;
				MPShipInit ship_init = ply.Ships[ShipIndex];
				PlayerState player_state = game.GetPlayerState(playerIndex);
				// Spendable money already includes the fleet value cap, so one check enforces both
				// credits and fleet size; ships cheaper than the minimum value cannot be bought. A
				// failed check does nothing.
				if (ship_init.ShipCost <= mode.GetSpendableMoney(playerIndex) && ship_init.ShipCost >= mode.Init.MinShipValue)
				{
					mode.SimMode.SpawnNewShip(playerIndex, ShipIndex, false);
					// With shared funds every undefeated teammate holds a copy of one pool, so
					// each copy is debited the full cost to keep the copies equal; otherwise only
					// the buyer pays.
					if (mode.Init.ShareTeamFunds)
					{
						foreach (int id in mode.Players)
						{
							PlayerState ply_state = game.GetPlayerState(id);
							if (ply_state.Team == player_state.Team && !mode.IsPlayerDefeated(id))
								ply_state.AddMoney(-ship_init.ShipCost);
						}
					}
					else
						player_state.AddMoney(-ship_init.ShipCost);
				}
			}
		}

		/// <summary>
		/// One button per ship slot, in slot order, so a button's position is its index in the
		/// local player's Ships list; it stays null for observers.
		/// </summary>
		private LayoutBox<ShipButton>? _shipButtons;
		private Label? _fleetValueLbl;

		public DominationModeRules Rules => GameApp.Rules.DominationMode;
		public DominationSimModeManager SimMode => (DominationSimModeManager)Sim.Mode;
		public DominationInit Init => (DominationInit)base.Init;

		/// <summary>
		/// Running income totals for the scoreboard, keyed by player index and by team; absent keys
		/// read as zero.
		/// </summary>
		[Serialize(ReadContentOnly = true)]
		readonly Dictionary<int, int> _totalTeamIncome = new();
		[Serialize(ReadContentOnly = true)]
		readonly Dictionary<int, int> _totalPlayerIncome = new();

		public DominationGameModeManager(GameRoot game, PvpInit init) : base(game, init)
		{
		}

		[GenericConstructor]
		protected DominationGameModeManager(GenericSerialReader reader) : base(reader)
		{
		}

		public override void Dispose()
		{
			base.Dispose();
			if (_shipButtons != null)
			{
				foreach (ShipButton button in _shipButtons.Children)
					button.Dispose();
			}
		}

		public override SimModeManager CreateSimMode(SimRoot sim, MapNode? mapNode)
		{
			return new DominationSimModeManager(sim);
		}

		/// <summary>
		/// Starting funds go through AddTeamIncome so they are divided among teammates like any
		/// income. The totals are cleared afterwards so starting funds are not counted as earned
		/// income.
		/// </summary>
		public override void FinishInitNewGame()
		{
			foreach (int team in Teams)
				AddTeamIncome(team, Init.TeamFunds);
			_totalPlayerIncome.Clear();
			_totalTeamIncome.Clear();
		}

		/// <summary>
		/// Anything the base accepts passes first. Buying is always allowed, slot edits only when
		/// ship changes are enabled, and a repair-only update is allowed by either the repair or
		/// the modify setting; updates without a ship are refused.
		/// </summary>
		public override bool AllowMPInput(MPInput mpInput, int sourcePlayer)
		{
			if (base.AllowMPInput(mpInput, sourcePlayer))
				return true;
			switch (mpInput)
			{
				case MPBuyShipInput:
					return true;
				case MPSetShipInput:
				case MPRemoveShipInput:
					if (Init.AllowChangeShips)
						return true;
					// Falls through to the final refusal when ship changes are disabled.
					break;
				case MPUpdateShipInput update_ship:
					if (update_ship.UpdateInfo.Ship == null)
						return false;
					if (update_ship.UpdateInfo.IsRepairOnly())
						return Init.AllowRepairShips || Init.AllowModifyShips;
					else
						return Init.AllowModifyShips;
				case MPUpdatePaintInput _:
					return Init.AllowModifyShips;
			}
			return false;
		}

		public override void Update()
		{
			base.Update();
			if (_shipButtons != null)
			{
				// Button i shows HasShip only when i is below the ship count, so indexing Ships by
				// i is in range.
				int spendable_money = GetSpendableMoney(Game.LocalPlayerIndex);
				for (int i = 0; i < _shipButtons.Children.Count; i++)
				{
					ShipButton button = _shipButtons.Children[i];
					if (button.Mode == ShipButton.ShipButtonMode.HasShip)
					{
						MPShipInit ship_init = Init.Players[Game.LocalPlayerIndex].Ships[i];
						button.ShipInputActive = ship_init.ShipCost <= spendable_money;
					}
				}
				// Once the local player is defeated or the battle ends, the buy bar is hidden for
				// good.
				if (IsPlayerDefeated(Game.LocalPlayerIndex) || IsBattleEnded)
					_shipButtons.SelfActive = false;
			}
			if (_fleetValueLbl != null)
			{
				int max_fleet_value = GetPlayerMaxFleetValue(Game.LocalPlayerIndex);
				// With shared funds the limit applies to the team's fleet, so the team value is
				// shown; otherwise the player's own.
				int value = Init.ShareTeamFunds ? SimMode.GetTeamFleetValue(Game.LocalPlayerState.Team) : SimMode.GetPlayerFleetValue(Game.LocalPlayerIndex);
				_fleetValueLbl.Text = Strings.FormatText("DominationMode/FleetValueFmt", value.ToShortMoneyString(), max_fleet_value.ToShortMoneyString());
			}
		}

		/// <summary>
		/// Returns the smaller of the money and the room left under the fleet limit; for example,
		/// 5000 credits with 3000 of fleet room left gives 3000.
		/// </summary>
		public override int GetSpendableMoney(int playerIndex)
		{
			return Mathx.Min(base.GetSpendableMoney(playerIndex), SimMode.GetPlayerRemainingFleetValue(playerIndex));
		}

		/// <summary>
		/// Only undefeated team members are paid. With no such members nothing is paid and the
		/// totals do not change.
		/// </summary>
		public void AddTeamIncome(int team, int amount)
		{
			using (TempList<PlayerState> players = TempList<PlayerState>.Alloc())
			{
				foreach (int id in Players)
				{
					PlayerState ply_state = Game.GetPlayerState(id);
					if (ply_state.Team == team && !IsPlayerDefeated(id))
						players.Add(ply_state);
				}
				if (players.Count == 0)
					return;
				// Split by integer division: 1000 across 3 players gives 333 each, and the
				// remainder is dropped. With shared funds each member's copy of the pool grows by
				// the full amount.
				if (!Init.ShareTeamFunds)
					amount /= players.Count;
				foreach (PlayerState ply in players)
				{
					ply.Money += amount;
					_totalPlayerIncome.TryGetValue(ply.Index, out int total);
					_totalPlayerIncome[ply.Index] = total + amount;
				}
				_totalTeamIncome.TryGetValue(team, out int team_total);
				// With shared funds the team total grows by the amount once, since every member
				// holds a copy of one pool. Otherwise it grows by the sum of the members' shares.
				_totalTeamIncome[team] = team_total + (Init.ShareTeamFunds ? amount : amount * players.Count);
			}
		}

		public int GetTotalPlayerIncome(int playerIndex)
		{
			_totalPlayerIncome.TryGetValue(playerIndex, out int total);
			return total;
		}

		public int GetTotalTeamIncome(int team)
		{
			_totalTeamIncome.TryGetValue(team, out int total);
			return total;
		}

		/// <summary>
		/// Shared funds are copies of one pool, so the largest copy is the team's money rather than
		/// the sum; separate funds are summed. Defeated members are included in both cases.
		/// </summary>
		private int GetTeamMoney(int team)
		{
			int money = 0;
			foreach (int id in Players)
			{
				PlayerState ply_state = Game.GetPlayerState(id);
				if (ply_state.Team == team)
				{
					if (Init.ShareTeamFunds)
						money = Mathx.Max(money, ply_state.Money);
					else
						money += ply_state.Money;
				}
			}
			return money;
		}

		/// <summary>
		/// Defeated players may field nothing. With shared funds each member sees the whole team
		/// limit; otherwise it is split evenly, so 10000 across 2 members gives 5000 each, and a
		/// team with no counted members gets 0.
		/// </summary>
		public int GetPlayerMaxFleetValue(int playerIndex)
		{
			if (IsPlayerDefeated(playerIndex))
				return 0;
			int team = Game.GetPlayerState(playerIndex).Team;
			int value = Init.MaxFleetValue;
			if (!Init.ShareTeamFunds)
			{
				int player_count = CountPlayersOnTeam(team);
				if (player_count > 0)
					value /= player_count;
				else
					value = 0;
			}
			return value;
		}

		/// <summary>
		/// A game setting can bypass the design rules; the player and slot do not affect the
		/// result.
		/// </summary>
		public override bool IsShipLegal(int playerIndex, int shipIndex, Ship ship)
		{
			return Init.AllowIllegalShips || Rules.IsShipDesignLegal(ship);
		}

		protected override void GetScoreboardColumns(List<Scoreboard.ColumnInfo> columns)
		{
			base.GetScoreboardColumns(columns);

			columns.Add(new Scoreboard.ColumnInfo
			{
				Name = Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/CapturePoints"),
				GetValueForPlayer = playerID => SimMode.CountTeamCapturePoints(Game.GetPlayerState(GetPlayerIndex(playerID)).Team),
				GetValueForTeam = team => SimMode.CountTeamCapturePoints(team),
			});
			columns.Add(new Scoreboard.ColumnInfo
			{
				Name = Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/CurrentIncome"),
				GetValueForPlayer = playerID => SimMode.GetPlayerIncome(GetPlayerIndex(playerID)),
				GetValueForTeam = team => SimMode.GetTeamIncome(team),
				FormatValue = value => Strings.FormatText(GetKeyStringGroup() + "/Scoreboard/CurrentIncomeFmt", value),
			});
			// Credits and fleet value columns are added only when the local player's team is -1.
			if (Game.LocalPlayerState.Team == -1)
			{
				columns.Add(new Scoreboard.ColumnInfo
				{
					Name = Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/Credits"),
					GetValueForPlayer = playerID => Game.GetPlayerState(GetPlayerIndex(playerID)).Money,
					GetValueForTeam = team => GetTeamMoney(team),
					FormatValue = value => ((int)value).ToMoneyString(),
				});
				columns.Add(new Scoreboard.ColumnInfo
				{
					Name = Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/FleetValue"),
					GetValueForPlayer = playerID => SimMode.GetPlayerFleetValue(GetPlayerIndex(playerID)),
					GetValueForTeam = team => SimMode.GetTeamFleetValue(team),
					FormatValue = value => ((int)value).ToMoneyString(),
				});
			}
			columns.Add(new Scoreboard.ColumnInfo
			{
				Name = Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/TotalIncome"),
				GetValueForPlayer = playerID => GetTotalPlayerIncome(GetPlayerIndex(playerID)),
				GetValueForTeam = team => GetTotalTeamIncome(team),
				FormatValue = value => ((int)value).ToMoneyString(),
			});
		}

		protected override void GetPlayerboardColumns(List<Scoreboard.ColumnInfo> columns)
		{
			base.GetPlayerboardColumns(columns);

			columns.Add(new Scoreboard.ColumnInfo
			{
				Name = Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/CapturePoints"),
				GetValueForPlayer = playerID => SimMode.CountTeamCapturePoints(Game.GetPlayerState(GetPlayerIndex(playerID)).Team),
				GetValueForTeam = team => SimMode.CountTeamCapturePoints(team),
			});
		}

		/// <summary>
		/// Players who are not observers get the five-slot buy bar, the fleet value label and an
		/// income line under their money; observers get the full standard GUI. Capture point icons
		/// are added for everyone.
		/// </summary>
		protected override void CreateModeSpecificGui()
		{
			MPPlayerInit local_ply = Init.Players[Init.LocalPlayerIndex];
			if (!local_ply.IsObserver)
			{
				// Ship modification hides both the shipset and preset buttons; repair only hides
				// the shipset button.
				GuiFeatures features = GuiFeatures.All & ~(GuiFeatures.EndGameButton | GuiFeatures.Intel);
				if (Init.AllowModifyShips)
					features &= ~(GuiFeatures.ShipsetButton | GuiFeatures.ShipPresetButton);
				else if (Init.AllowRepairShips)
					features &= ~GuiFeatures.ShipsetButton;
				CreateModeSpecificGui(features);
				_shipButtons = new LayoutBox<ShipButton>();
				_shipButtons.NineSlice.Flags = NineSliceFlags.None;
				_shipButtons.AnchorRect = AnchorPresets.TopCenter;
				_shipButtons.Y = 50f;
				_shipButtons.AutoSize.AutoWidthMode = AutoSizeMode.MinByContents;
				_shipButtons.AutoSize.AutoHeightMode = AutoSizeMode.MinByContents;
				_shipButtons.AutoSize.Anchor = new Halfling.Geometry.Vector2(0.5f, 0f);
				_shipButtons.Children.LayoutAlgorithm = LayoutAlgorithms.CenterMiddleByRow;
				_shipButtons.Children.BorderPadding = new Borders(0, 10, 0, 0);
				_shipButtons.Children.WidgetPadding = new Halfling.Geometry.Vector2(10f, 10f);
				_shipButtons.InputBlockMode = InputBlockMode.None;
				Game.Gui.RootWidget.AddChild(_shipButtons);
				Game.Gui.IndicatorBlockers.Add(_shipButtons);
				// Five buttons match the five-slot limit checked in MPSetShipInput.
				for (int i = 0; i < 5; i++)
				{
					ShipButton ship_button = new(Init.AllowChangeShips ? ShipButton.ChangeStyle.AddChange : ShipButton.ChangeStyle.None, true);
					if (i < local_ply.Ships.Count)
						ship_button.SetHasShip(local_ply.Ships[i]);
					else if (i == local_ply.Ships.Count && Init.AllowChangeShips)
						ship_button.SetEmptyAddable();
					else
						ship_button.SetEmpty();
					_shipButtons.AddChild(ship_button);
					ToolTipLabel tooltip_label = new(Game.Gui.ToolTipLabelBelow);
					tooltip_label.ToolTipDisplayController.Delay = 0;
					Game.Gui.AddDropTarget(tooltip_label);
					ship_button.ToolTipDisplay = tooltip_label;
					ship_button.ShipClicked += OnBuyShipClicked;
					ship_button.AddOrChangeClicked += OnAddOrChangeShipClicked;
					ship_button.RemoveClicked += OnRemoveShipClicked;
				}
				// XML formatting lets the income line below use the size tag.
				Game.Gui.PlayerMoneyLabel.TextRenderer.XmlFormatting = true;
				Game.Gui.PlayerMoneyLabel.OverrideTextFormat += (money) =>
				{
					int income = SimMode.GetPlayerIncome(Game.LocalPlayerIndex);
					// The income is shown per income interval, divided by the confirmed clock
					// scale.
					string income_str = Strings.FormatText("DominationMode/IncomeFmt", income, Rules.IncomeInterval / (Time)Sim.ClockScale.Confirmed);
					return money.ToMoneyString() + "\n<s16>" + income_str + "</s16>";
				};
				_fleetValueLbl = new Label();
				_fleetValueLbl.NineSlice.Flags = ~NineSliceFlags.CenterLeft;
				_fleetValueLbl.TextRenderer.XmlFormatting = true;
				_fleetValueLbl.TextRenderer.OversizeMode = OversizeMode.None;
				_fleetValueLbl.TextRenderer.Padding = new Borders(10f, 3f, 10f, 3f);
				_fleetValueLbl.TextRenderer.HAlignment = HAlignment.Left;
				_fleetValueLbl.TextRenderer.VAlignment = VAlignment.Top;
				_fleetValueLbl.AutoSize.AutoHeightMode = AutoSizeMode.MinByContents;
				_fleetValueLbl.AutoSize.AutoWidthMode = AutoSizeMode.MinByContents;
				Game.Gui.CurrenciesBox.Children.Insert(0, _fleetValueLbl);
				Game.Gui.Miniview.Y = 67f;
			}
			else
			{
				CreateModeSpecificGui(GuiFeatures.All);
			}
			_timeBox.Children.WidgetPadding = new Halfling.Geometry.Vector2(5f, 0f);
			_timeBox.Children.BorderPadding = new Borders(0, 0, 5, 0);
			// Icons are ordered by X position, so they run left to right in the same order as the
			// points.
			foreach (CapturePoint cap in SimMode.CapturePoints.OrderBy(cp => cp.Location.X))
			{
				CapturePointIcon cap_icon = new(Game, cap);
				_timeBox.AddChild(cap_icon);
			}
		}

		/// <summary>
		/// Sends the slot index only; cost and limit checks happen when the input executes.
		/// </summary>
		private void OnBuyShipClicked(object? sender, EventArgs e)
		{
			ShipButton button = (ShipButton)sender!;
			int index = _shipButtons!.Children.IndexOf(button);
			Game.NetManager.EnqueueInput(new MPBuyShipInput(index));
		}

		/// <summary>
		/// Loads a design from the ship library into a slot. An empty slot sends int.MaxValue,
		/// which MPSetShipInput clamps into an append.
		/// </summary>
		private async void OnAddOrChangeShipClicked(object? sender, EventArgs e)
		{
			ShipButton button = (ShipButton)sender!;
			int shipIndex = button.Mode == ShipButton.ShipButtonMode.HasShip ? _shipButtons!.Children.IndexOf(button) : int.MaxValue;
			string? filename = await ShipLibraryDialog.Show(ShipDialogMode.Load, null, Init.MinShipValue, GetPlayerMaxFleetValue(Game.LocalPlayerIndex));
			Ship? ship = null;
			if (filename != null)
			{
				// Slot input is disabled while the file loads off the main thread. Each later path
				// that can follow this line turns it back on, and a cancelled dialog never
				// disables it.
				_shipButtons!.SelfInputActive = false;
				ship = await Task.Run(() => Ship.TryLoad(filename, true));
			}
			try
			{
				if (ship != null)
				{
					if (!IsShipLegal(Game.LocalPlayerIndex, shipIndex, ship))
					{
						OneButtonDialog.Show(Strings.GetText("GameSetupScreen/InvalidShip"));
						_shipButtons!.SelfInputActive = true;
						return;
					}
					byte[]? shipdata = null, icon = null;
					// The design is serialized and the same file is read again as an image, shrunk
					// to a 64 by 64 square PNG icon, all off the main thread.
					await Task.Run(() =>
					{
						using (MemoryStream stream = new())
						{
							ship.SaveDesign(stream);
							shipdata = stream.ToArray();
							using (Halfling.Graphics.TextureData last_screenshot_data = Halfling.Graphics.TextureData.LoadFrom(filename!))
							using (MemoryStream icon_stream = new())
							{
								last_screenshot_data.Resize(64, 64, Halfling.Graphics.ResizeMode.SquarePad);
								last_screenshot_data.SaveTo(icon_stream, Halfling.Graphics.ImageFileFormat.PNG);
								icon = icon_stream.ToArray();
							}
						}
					});
					Game.NetManager.EnqueueInput(new MPSetShipInput(shipIndex, shipdata!, ship.Metadata.ShipName, icon));
					_shipButtons!.SelfInputActive = true;
				}
				else if (filename != null)
				{
					_shipButtons!.SelfInputActive = true;
				}
			}
			finally
			{
				// The loaded ship is needed only to produce the bytes, so it is disposed on every
				// path, including the illegal-design return.
				ship?.Dispose();
			}
		}

		private void OnRemoveShipClicked(object? sender, EventArgs e)
		{
			int index = _shipButtons!.Children.IndexOf((ShipButton)sender!);
			Game.NetManager.EnqueueInput(new MPRemoveShipInput(index));
		}

		/// <summary>
		/// Rebuilds every button from the local player's ship list using the same rules as at
		/// creation; the inputs call it after changing that player's list.
		/// </summary>
		private void RefreshShipButtons()
		{
			MPPlayerInit local_ply = Init.Players[Game.LocalPlayerIndex];
			for (int i = 0; i < _shipButtons!.Children.Count; i++)
			{
				ShipButton ship_button = _shipButtons.Children[i];
				if (i < local_ply.Ships.Count)
					ship_button.SetHasShip(local_ply.Ships[i]);
				else if (i == local_ply.Ships.Count && Init.AllowChangeShips)
					ship_button.SetEmptyAddable();
				else
					ship_button.SetEmpty();
			}
		}

		protected override PvpModeRules GetPvpModeRules() => Rules;
		/// <summary>
		/// Prefix for this mode's localized text keys, such as the scoreboard column names.
		/// </summary>
		protected override string GetKeyStringGroup() => "DominationMode";
	}
}
