/*
 * Runs the client side of a point-scoring PvP mode. It builds the HUD score and rank labels, a
 * respawn countdown or button, and a row of ship slots with a remaining-funds label. Clicks become
 * networked MPInput objects, and their Execute methods edit the ship lists in Init.Players, then
 * tell the sim mode and refresh the local buttons. Update shows or hides the respawn and ship
 * widgets each frame, depending on whether the local player has a respawn delay. Funds come from
 * Init.TeamFunds minus ship costs, and subclasses supply the rules through GetPointmatchModeRules.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Modes.Pvp;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Dialogs;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Garvetix.Modes.Pvp.Pointmatch;

[ReflectiveSerialization(Explicit = true)]
internal abstract class PointmatchGameModeManager : PvpGameModeManager
{
	/// <summary>
	/// Sets the sending player's auto-respawn flag on the sim mode. The ship handlers queue it with
	/// false before changing ships, and the Respawn button queues it with true.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetAutoRespawn")]
	private class MPSetAutoRespawnInput : MPInput
	{
		[Serialize]
		public bool AutoRespawn;

		public MPSetAutoRespawnInput(bool autoRespawn)
		{
			AutoRespawn = autoRespawn;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			// The cast requires the running sim mode to be a PointmatchSimModeManager; any other
			// mode throws here.
			PointmatchSimModeManager pointmatchSimModeManager = (PointmatchSimModeManager)game.Sim.Mode;
			pointmatchSimModeManager.SetPlayerAutoRespawn(playerIndex, AutoRespawn);
		}
	}

	/// <summary>
	/// Carries a full serialized ship design, its name and a PNG icon. Execute checks the slot and
	/// cost again against its own Init before storing anything, so a request that no longer fits is
	/// dropped.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetShip_Pointmatch")]
	private class MPSetShipInput : MPInput
	{
		[Serialize]
		public int ShipIndex;

		[Serialize]
		public byte[] ShipData;

		[Serialize]
		public string ShipName;

		[Serialize]
		public byte[] IconData;

		public MPSetShipInput(int shipIndex, byte[] shipData, string shipName, byte[] iconData)
		{
			ShipIndex = shipIndex;
			ShipData = shipData;
			ShipName = shipName;
			IconData = iconData;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			PointmatchGameModeManager pointmatchGameModeManager = (PointmatchGameModeManager)game.Mode;
			MPPlayerInit playerInit = pointmatchGameModeManager.Init.Players[playerIndex];
			int count = playerInit.Ships.Count;
			// Clamping to the current count turns any index past the end into an append. Example:
			// with 2 ships, the int.MaxValue sent for an empty slot becomes 2 and is appended if
			// MaxShipsPerPlayer is above 2. A negative index stays negative and is rejected below.
			int slotIndex = Mathx.Min(ShipIndex, count);
			if (slotIndex < 0 || slotIndex >= pointmatchGameModeManager.Init.MaxShipsPerPlayer)
			{
				return;
			}
			int shipCost;
			using (MemoryStream shipDataStream = new MemoryStream(ShipData))
			{
				// Only the cost is taken from the design stream; the other metrics are discarded.
				Ship.LoadMetrics(shipDataStream, out var _, null, null, out shipCost, out var _, out var _, out var _);
			}
			int budget = pointmatchGameModeManager.GetPlayerRemainingFunds(playerIndex);
			// Replacing a ship refunds the old ship's cost first. Example: 100 remaining, old ship
			// 300, new ship 350 gives a budget of 400, so the swap is accepted.
			if (slotIndex < playerInit.Ships.Count)
			{
				MPShipInit shipInit = playerInit.Ships[slotIndex];
				budget += shipInit.ShipCost;
			}
			// A ship over budget or over the per-ship cap is dropped silently, with no message to
			// the sender.
			if (shipCost > budget || shipCost > pointmatchGameModeManager.Init.MaxShipValue)
			{
				return;
			}
			if (slotIndex < playerInit.Ships.Count)
			{
				playerInit.Ships[slotIndex] = new MPShipInit(ShipData, IconData, ShipName, shipCost);
			}
			else
			{
				playerInit.Ships.Add(new MPShipInit(ShipData, IconData, ShipName, shipCost));
			}
			// The sim's cached copy of this slot must be rebuilt after Init changes, or it would
			// keep the old design.
			pointmatchGameModeManager.SimMode.RefreshCachedShip(playerIndex, slotIndex);
			// Only the player who owns the list sees the button row, so the other peers skip the
			// GUI refresh.
			if (playerIndex == game.LocalPlayerIndex)
			{
				pointmatchGameModeManager.RefreshShipButtons();
			}
		}
	}

	/// <summary>
	/// Removes one ship from the sending player's list. An out-of-range index is ignored, and later
	/// ships shift down one slot.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "RemoveShip_Pointmatch")]
	private class MPRemoveShipInput : MPInput
	{
		[Serialize]
		public int ShipIndex;

		public MPRemoveShipInput(int shipIndex)
		{
			ShipIndex = shipIndex;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			PointmatchGameModeManager pointmatchGameModeManager = (PointmatchGameModeManager)game.Mode;
			MPPlayerInit playerInit = pointmatchGameModeManager.Init.Players[playerIndex];
			if (ShipIndex >= 0 && ShipIndex < playerInit.Ships.Count)
			{
				playerInit.Ships.RemoveAt(ShipIndex);
				// The sim mode is passed the index the ship held before removal, so it can adjust
				// its cached slots to the shift.
				pointmatchGameModeManager.SimMode.OnShipRemoved(playerIndex, ShipIndex);
				if (playerIndex == game.LocalPlayerIndex)
				{
					pointmatchGameModeManager.RefreshShipButtons();
				}
			}
		}
	}

	/// <summary>
	/// The score and rank labels stay null for a player on team -1, because CreateModeSpecificGui
	/// returns before creating them.
	/// </summary>
	private ScoreLabel _scoreLbl;

	private Label _rankLbl;

	private Label _respawnCountdownLbl;

	private LayoutBox _respawnBtnBox;

	private Button _respawnBtn;

	private Label _remainingFundsLbl;

	/// <summary>
	/// Starts as an empty box so Dispose, Update and RefreshShipButtons have a non-null object even
	/// when ship changing is off. CreateModeSpecificGui replaces it when AllowChangeShips is set.
	/// </summary>
	private LayoutBox<ShipButton, Widget> _shipButtons = new LayoutBox<ShipButton, Widget>();

	/// <summary>
	/// Calls the abstract getter on every access, so a subclass decides whether the rules object is
	/// cached.
	/// </summary>
	public PointmatchModeRules Rules => GetPointmatchModeRules();

	public PointmatchSimModeManager SimMode => (PointmatchSimModeManager)base.Sim.Mode;

	public new PointmatchInit Init => (PointmatchInit)base.Init;

	protected PointmatchGameModeManager(GameRoot game, PointmatchInit init)
		: base(game, init)
	{
	}

	[GenericConstructor]
	protected PointmatchGameModeManager(GenericSerialReader reader)
		: base(reader)
	{
	}

	protected abstract PointmatchModeRules GetPointmatchModeRules();

	/// <summary>
	/// The ship buttons are disposed one by one after the base cleanup.
	/// </summary>
	public override void Dispose()
	{
		base.Dispose();
		if (_shipButtons != null)
		{
			foreach (ShipButton child in _shipButtons.Children)
			{
				child.Dispose();
			}
		}
	}

	public override void Update()
	{
		base.Update();
		if (_rankLbl != null)
		{
			// The rank text is a localized key built from the team's numeric rank, so each
			// possible rank needs its own string under Ranks.
			_rankLbl.TextProvider = Strings.KeyString($"{GetKeyStringGroup()}/Ranks/{SimMode.GetTeamRank(base.Game.LocalPlayerState.Team)}");
		}
		// A value here means the local player is waiting to respawn. A null value hides every
		// respawn and ship widget below.
		Time? localPlayerRespawnDelayRemaining = SimMode.LocalPlayerRespawnDelayRemaining;
		if (localPlayerRespawnDelayRemaining.HasValue)
		{
			bool playerAutoRespawn = SimMode.GetPlayerAutoRespawn(base.Game.LocalPlayerIndex);
			// The countdown shows while time remains, or at zero if auto-respawn is still on. Only
			// at zero with auto-respawn off does the Respawn button appear.
			if (localPlayerRespawnDelayRemaining.Value > 0f || playerAutoRespawn)
			{
				// The sim-time delay is divided by the confirmed clock scale and rounded up.
				// Example: 2.1 remaining at scale 1 shows 3, so the label never reads 0 while time
				// remains.
				int countdownSeconds = (int)Mathx.Ceiling(localPlayerRespawnDelayRemaining.Value / Sim.ClockScale.Confirmed);
				_respawnCountdownLbl.Text = (playerAutoRespawn ? Strings.FormatText(GetKeyStringGroup() + "/RespawnCountdownFmt", countdownSeconds) : Strings.FormatText(GetKeyStringGroup() + "/CanRespawnCountdownFmt", countdownSeconds));
				_respawnCountdownLbl.SelfActive = true;
				_respawnBtnBox.SelfActive = false;
			}
			else
			{
				_respawnCountdownLbl.SelfActive = false;
				_respawnBtnBox.SelfActive = true;
				// The button is greyed out rather than hidden when the sim mode says the player
				// cannot respawn yet.
				_respawnBtn.SelfInputActive = SimMode.CanPlayerRespawn(base.Game.LocalPlayerIndex);
			}
			if (_shipButtons != null)
			{
				_shipButtons.SelfActive = true;
			}
			if (_remainingFundsLbl != null)
			{
				int playerRemainingFunds = GetPlayerRemainingFunds(base.Game.LocalPlayerIndex);
				// Negative funds, meaning the ships cost more than is left, use a separate format
				// string.
				if (playerRemainingFunds >= 0)
				{
					_remainingFundsLbl.Text = Strings.FormatText("GameSetupScreen/FundsRemainingFmt", playerRemainingFunds);
				}
				else
				{
					_remainingFundsLbl.Text = Strings.FormatText("GameSetupScreen/InsFundsRemainingFmt", playerRemainingFunds);
				}
				_remainingFundsLbl.SelfActive = true;
			}
			return;
		}
		if (_respawnBtnBox != null)
		{
			_respawnBtnBox.SelfActive = false;
		}
		if (_respawnCountdownLbl != null)
		{
			_respawnCountdownLbl.SelfActive = false;
		}
		if (_shipButtons != null)
		{
			_shipButtons.SelfActive = false;
		}
		if (_remainingFundsLbl != null)
		{
			_remainingFundsLbl.SelfActive = false;
		}
	}

	public override bool AllowMPInput(MPInput mpInput, int sourcePlayer)
	{
		// Accepts whatever the base mode accepts, plus the three ship and respawn inputs declared
		// in this class.
		if (!base.AllowMPInput(mpInput, sourcePlayer) && !(mpInput is MPSetAutoRespawnInput) && !(mpInput is MPSetShipInput))
		{
			return mpInput is MPRemoveShipInput;
		}
		return true;
	}

	/// <summary>
	/// With ShareTeamFunds, every ship on the team, including ships of forfeited players, is
	/// subtracted from one shared pool. Otherwise the pool is split evenly by integer division and
	/// only the player's own ships are subtracted. Example: 1000 funds among 3 active teammates
	/// gives 333; with ships costing 200 and 100 the result is 33. The result can be negative.
	/// </summary>
	public int GetPlayerRemainingFunds(int playerIndex)
	{
		// This counts teammates who have not forfeited, so an equal share of team funds goes only
		// to players still in. If every player on the team has forfeited, the count is taken as one.
		int _CountPlayersOnTeam()
		{
			int count = 0;
			for (int i = 0; i < Init.Players.Count; i++)
			{
				if (base.Game.GetPlayerState(playerIndex).Team == base.Game.GetPlayerState(i).Team && !HasPlayerForfeited(i))
				{
					count++;
				}
			}
			return count;
		}
		MPPlayerInit playerInit = Init.Players[playerIndex];
		if (Init.ShareTeamFunds)
		{
			int teamFunds = Init.TeamFunds;
			for (int i = 0; i < Init.Players.Count; i++)
			{
				if (base.Game.GetPlayerState(playerIndex).Team == base.Game.GetPlayerState(i).Team)
				{
					foreach (MPShipInit shipInit in Init.Players[i].Ships)
					{
						teamFunds -= shipInit.ShipCost;
					}
				}
			}
			return teamFunds;
		}
		// Integer division drops the remainder, so those few points of funds are never assigned to
		// any player.
		int playerFunds = Init.TeamFunds / Math.Max(_CountPlayersOnTeam(), 1);
		foreach (MPShipInit shipInit in playerInit.Ships)
		{
			playerFunds -= shipInit.ShipCost;
		}
		return playerFunds;
	}

	/// <summary>
	/// The per-ship cost cap always applies. Design rules are checked only when illegal ships are
	/// not allowed.
	/// </summary>
	public override bool IsShipLegal(int playerIndex, int shipIndex, Ship ship)
	{
		if (ship.TotalBlueprintCost > Init.MaxShipValue)
		{
			return false;
		}
		if (!Init.AllowIllegalShips)
		{
			return Rules.IsShipDesignLegal(ship);
		}
		return true;
	}

	protected override void CreateModeSpecificGui()
	{
		base.CreateModeSpecificGui();
		// A player on team -1 gets none of the mode HUD, respawn controls or ship slots.
		if (Init.Players[base.Game.LocalPlayerIndex].Team == -1)
		{
			return;
		}
		_scoreLbl = new ScoreLabel(this);
		_scoreLbl.AnchorRect = AnchorPresets.TopCenter;
		// Score and rank sit 55 units to either side of top center. The anchor of (1,0) makes the
		// score grow leftward and the rank's (0,0) makes it grow rightward, so the gap stays
		// centered.
		_scoreLbl.Location = new Vector2(-55f, 6f);
		_scoreLbl.AutoSize.AutoWidthMode = AutoSizeMode.Grow;
		_scoreLbl.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
		_scoreLbl.AutoSize.Anchor = new Vector2(1f, 0f);
		_scoreLbl.TextRenderer.FontSize = 24;
		_scoreLbl.TextRenderer.HAlignment = HAlignment.Right;
		_scoreLbl.TextRenderer.VAlignment = VAlignment.Top;
		_scoreLbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_scoreLbl.TextRenderer.OversizeMode = OversizeMode.None;
		_scoreLbl.ToolTips.TextProvider = Strings.KeyString(GetKeyStringGroup() + "/PointsTip");
		_scoreLbl.ToolTipDisplay = base.Game.Gui.ToolTipLabelBelow;
		base.Game.Gui.RootWidget.AddChild(_scoreLbl);
		base.Game.Gui.IndicatorBlockers.Add(_scoreLbl);
		Label pointsLbl = new Label();
		pointsLbl.TextProvider = Strings.KeyString(GetKeyStringGroup() + "/Points");
		pointsLbl.AnchorRect = AnchorPresets.TopCenter;
		pointsLbl.Location = new Vector2(-55f, 34f);
		pointsLbl.AutoSize.AutoWidthMode = AutoSizeMode.Grow;
		pointsLbl.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
		pointsLbl.AutoSize.Anchor = new Vector2(1f, 0f);
		pointsLbl.TextRenderer.FontSize = 12;
		pointsLbl.TextRenderer.HAlignment = HAlignment.Right;
		pointsLbl.TextRenderer.VAlignment = VAlignment.Top;
		pointsLbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
		pointsLbl.TextRenderer.OversizeMode = OversizeMode.None;
		pointsLbl.ToolTips.TextProvider = Strings.KeyString(GetKeyStringGroup() + "/PointsTip");
		pointsLbl.ToolTipDisplay = base.Game.Gui.ToolTipLabelBelow;
		base.Game.Gui.RootWidget.AddChild(pointsLbl);
		base.Game.Gui.IndicatorBlockers.Add(pointsLbl);
		_rankLbl = new Label();
		_rankLbl.AnchorRect = AnchorPresets.TopCenter;
		_rankLbl.Location = new Vector2(55f, 6f);
		_rankLbl.AutoSize.AutoWidthMode = AutoSizeMode.Grow;
		_rankLbl.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
		_rankLbl.AutoSize.Anchor = new Vector2(0f, 0f);
		_rankLbl.TextRenderer.FontSize = 24;
		_rankLbl.TextRenderer.HAlignment = HAlignment.Left;
		_rankLbl.TextRenderer.VAlignment = VAlignment.Top;
		_rankLbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_rankLbl.TextRenderer.OversizeMode = OversizeMode.None;
		base.Game.Gui.RootWidget.AddChild(_rankLbl);
		base.Game.Gui.IndicatorBlockers.Add(_rankLbl);
		Label placeLbl = new Label();
		placeLbl.TextProvider = Strings.KeyString(GetKeyStringGroup() + "/Place");
		placeLbl.AnchorRect = AnchorPresets.TopCenter;
		placeLbl.Location = new Vector2(55f, 34f);
		placeLbl.AutoSize.AutoWidthMode = AutoSizeMode.Grow;
		placeLbl.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
		placeLbl.AutoSize.Anchor = new Vector2(0f, 0f);
		placeLbl.TextRenderer.FontSize = 12;
		placeLbl.TextRenderer.HAlignment = HAlignment.Left;
		placeLbl.TextRenderer.VAlignment = VAlignment.Top;
		placeLbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
		placeLbl.TextRenderer.OversizeMode = OversizeMode.None;
		base.Game.Gui.RootWidget.AddChild(placeLbl);
		base.Game.Gui.IndicatorBlockers.Add(placeLbl);
		_respawnCountdownLbl = new Label();
		_respawnCountdownLbl.DockMode = DockMode.Top;
		_respawnCountdownLbl.Height = 64f;
		_respawnCountdownLbl.TextRenderer.FontSize = 24;
		_respawnCountdownLbl.TextRenderer.HAlignment = HAlignment.Center;
		_respawnCountdownLbl.TextRenderer.VAlignment = VAlignment.Center;
		_respawnCountdownLbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_respawnCountdownLbl.TextRenderer.OversizeMode = OversizeMode.None;
		_respawnCountdownLbl.SelfActive = false;
		// _scoreboardBox is inherited. The countdown, respawn box, ship row and funds label are
		// docked to its top in that order.
		_scoreboardBox.DockedChildren.Add(_respawnCountdownLbl);
		_respawnBtnBox = new LayoutBox();
		_respawnBtnBox.NineSlice.Flags = NineSliceFlags.NoBorder;
		_respawnBtnBox.DockMode = DockMode.Top;
		_respawnBtnBox.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
		_respawnBtnBox.Children.LayoutAlgorithm = LayoutAlgorithms.CenterMiddleByRow;
		_respawnBtnBox.Children.BorderPadding = new Borders(0f, 10f, 0f, 10f);
		_respawnBtnBox.SelfActive = false;
		// With InactivePassThrough, clicks go through the box while it is hidden.
		_respawnBtnBox.InputBlockMode = InputBlockMode.InactivePassThrough;
		_scoreboardBox.DockedChildren.Add(_respawnBtnBox);
		_respawnBtn = new Button();
		_respawnBtn.TextProvider = Strings.KeyString(GetKeyStringGroup() + "/Respawn");
		_respawnBtn.Height = 44f;
		_respawnBtn.AutoSize.AutoWidthMode = AutoSizeMode.Grow;
		_respawnBtn.AutoSize.WidthPadding = 40f;
		_respawnBtn.StateNormalTextRenderer.Color = WidgetRules.Instance.GoodTextColor;
		_respawnBtn.StateNormalTextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_respawnBtn.StateNormalTextRenderer.FontSize = 24;
		_respawnBtn.StateHighlightedTextRenderer.Color = WidgetRules.Instance.GoodTextColor;
		_respawnBtn.StateHighlightedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_respawnBtn.StateHighlightedTextRenderer.FontSize = 24;
		_respawnBtn.StatePressedTextRenderer.Color = WidgetRules.Instance.GoodTextColor;
		_respawnBtn.StatePressedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_respawnBtn.StatePressedTextRenderer.FontSize = 24;
		_respawnBtn.StateDisabledTextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_respawnBtn.StateDisabledTextRenderer.FontSize = 24;
		_respawnBtn.Clicked += OnRespawnClicked;
		_respawnBtnBox.AddChild(_respawnBtn);
		if (!Init.AllowChangeShips)
		{
			return;
		}
		_shipButtons = new LayoutBox<ShipButton, Widget>();
		_shipButtons.NineSlice.Flags = NineSliceFlags.NoBorder;
		_shipButtons.DockMode = DockMode.Top;
		_shipButtons.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
		_shipButtons.Children.LayoutAlgorithm = LayoutAlgorithms.CenterMiddleByRow;
		_shipButtons.Children.BorderPadding = new Borders(0f, 10f, 0f, 0f);
		_shipButtons.Children.WidgetPadding = new Vector2(10f, 10f);
		_shipButtons.SelfActive = false;
		_shipButtons.InputBlockMode = InputBlockMode.InactivePassThrough;
		_scoreboardBox.DockedChildren.Add(_shipButtons);
		MPPlayerInit playerInit = Init.Players[base.Game.LocalPlayerIndex];
		// One button is made per allowed slot. Only the first free slot after the existing ships
		// can add a ship, so ships always fill slots from the front with no gaps.
		for (int i = 0; i < Init.MaxShipsPerPlayer; i++)
		{
			ShipButton shipButton = new ShipButton(ShipButton.ChangeStyle.LeftClick, showCost: true);
			if (i < playerInit.Ships.Count)
			{
				shipButton.SetHasShip(playerInit.Ships[i]);
			}
			else if (i == playerInit.Ships.Count)
			{
				shipButton.SetEmptyAddable();
			}
			else
			{
				shipButton.SetEmpty();
			}
			_shipButtons.AddChild(shipButton);
			shipButton.AddOrChangeClicked += OnAddOrChangeShipClicked;
			shipButton.RemoveClicked += OnRemoveShipClicked;
		}
		_remainingFundsLbl = new Label();
		_remainingFundsLbl.DockMode = DockMode.Top;
		_remainingFundsLbl.Height = 42f;
		_remainingFundsLbl.TextRenderer.XmlFormatting = true;
		_remainingFundsLbl.TextRenderer.VAlignment = VAlignment.Top;
		_remainingFundsLbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_scoreboardBox.DockedChildren.Add(_remainingFundsLbl);
	}

	private async void OnAddOrChangeShipClicked(object sender, EventArgs e)
	{
		// Turning off auto-respawn first stops the player from respawning while picking a new
		// ship.
		base.Game.NetManager.EnqueueInput(new MPSetAutoRespawnInput(autoRespawn: false));
		ShipButton shipButton = (ShipButton)sender;
		// An empty slot sends int.MaxValue, which the receiving Execute clamps to an append at the
		// end of the list.
		int hasShipIndex = ((shipButton.Mode == ShipButton.ShipButtonMode.HasShip) ? _shipButtons.Children.IndexOf(shipButton) : int.MaxValue);
		MPPlayerInit playerInit = Init.Players[base.Game.LocalPlayerIndex];
		int budget = GetPlayerRemainingFunds(base.Game.LocalPlayerIndex);
		if (shipButton.Mode == ShipButton.ShipButtonMode.HasShip)
		{
			// Same refund as in Execute, so the dialog's limit matches what Execute will accept.
			budget += playerInit.Ships[hasShipIndex].ShipCost;
		}
		// The library dialog is limited to the lower of the player's budget and the per-ship cap.
		// A null result means the player cancelled.
		string filename = await ShipLibraryDialog.Show(ShipDialogMode.Buy, null, 0, Mathx.Min(budget, Init.MaxShipValue));
		if (filename == null)
		{
			return;
		}
		// Respawn input is blocked while the ship loads and encodes. It is restored on the
		// invalid-ship path, when loading returns null, and after sending.
		_respawnBtnBox.SelfInputActive = false;
		using Ship ship = await Task.Run(() => Ship.TryLoad(filename, showErrorDialog: true, playerIndex: 0));
		if (ship == null)
		{
			_respawnBtnBox.SelfInputActive = true;
			return;
		}
		// This local check includes the design rules, but MPSetShipInput.Execute checks only slot
		// and cost when it applies the change.
		if (!IsShipLegal(base.Game.LocalPlayerIndex, hasShipIndex, ship))
		{
			OneButtonDialog.Show(Strings.GetText("GameSetupScreen/InvalidShip"));
			_respawnBtnBox.SelfInputActive = true;
			return;
		}
		byte[] shipData = null;
		byte[] iconData = null;
		// Saving the design and scaling the icon run off the GUI thread. The icon is read from the
		// same ship file and reduced to at most 64×64 before PNG encoding.
		await Task.Run(delegate
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				ship.SaveDesign(memoryStream);
				shipData = memoryStream.ToArray();
				using TextureData textureData = TextureData.LoadFrom(filename);
				using MemoryStream iconStream = new MemoryStream();
				textureData.Resize(64, 64, ResizeMode.Max);
				textureData.SaveTo(iconStream, ImageFileFormat.Png);
				iconData = iconStream.ToArray();
			}
		});
		// Nothing changes locally here. The slot is only updated when this input is executed and
		// calls RefreshShipButtons.
		base.Game.NetManager.EnqueueInput(new MPSetShipInput(hasShipIndex, shipData, ship.Metadata.ShipName, iconData));
		_respawnBtnBox.SelfInputActive = true;
	}

	private void OnRemoveShipClicked(object sender, EventArgs e)
	{
		base.Game.NetManager.EnqueueInput(new MPSetAutoRespawnInput(autoRespawn: false));
		// A button's position in the row is its slot index, which matches the order used in
		// Init.Players.
		int shipIndex = _shipButtons.Children.IndexOf((ShipButton)sender);
		base.Game.NetManager.EnqueueInput(new MPRemoveShipInput(shipIndex));
	}

	private void OnRespawnClicked(object sender, EventArgs e)
	{
		// Only sets the flag. With the flag on, Update shows the auto-respawn countdown text
		// instead of the button.
		base.Game.NetManager.EnqueueInput(new MPSetAutoRespawnInput(autoRespawn: true));
	}

	/// <summary>
	/// Uses the same three states as CreateModeSpecificGui: filled, first free slot addable, the
	/// rest empty. With the default empty box it does nothing.
	/// </summary>
	private void RefreshShipButtons()
	{
		MPPlayerInit playerInit = Init.Players[base.Game.LocalPlayerIndex];
		for (int i = 0; i < _shipButtons.Children.Count; i++)
		{
			ShipButton shipButton = _shipButtons.Children[i];
			if (i < playerInit.Ships.Count)
			{
				shipButton.SetHasShip(playerInit.Ships[i]);
			}
			else if (i == playerInit.Ships.Count)
			{
				shipButton.SetEmptyAddable();
			}
			else
			{
				shipButton.SetEmpty();
			}
		}
	}

	protected override void GetScoreboardColumns(List<Scoreboard.ColumnInfo> columns)
	{
		base.GetScoreboardColumns(columns);
		// Place sorts ascending so rank 1 comes first. The float rank is used as a localization
		// key, so it has to be a whole number to match a key.
		columns.Add(new Scoreboard.ColumnInfo
		{
			Name = Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/Place"),
			GetValueForPlayer = (MessengerID playerID) => SimMode.GetPlayerRank(GetPlayerIndex(playerID)),
			GetValueForTeam = (int team) => SimMode.GetTeamRank(team),
			FormatValue = (float rank) => Strings.GetText($"{GetKeyStringGroup()}/Ranks/{rank}"),
			SortAscending = true
		});
		// Points are cut to an integer and shown with thousands separators.
		columns.Add(new Scoreboard.ColumnInfo
		{
			Name = Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/Points"),
			GetValueForPlayer = (MessengerID playerID) => SimMode.GetPlayerScore(GetPlayerIndex(playerID)),
			GetValueForTeam = (int team) => SimMode.GetTeamScore(team),
			FormatValue = (float value) => ((int)value).ToString("n0")
		});
	}

	protected override void GetPlayerboardColumns(List<Scoreboard.ColumnInfo> columns)
	{
		base.GetPlayerboardColumns(columns);
		columns.Add(new Scoreboard.ColumnInfo
		{
			Name = Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/Points"),
			GetValueForPlayer = (MessengerID playerID) => SimMode.GetPlayerScore(GetPlayerIndex(playerID)),
			GetValueForTeam = (int team) => SimMode.GetTeamScore(team),
			FormatValue = (float value) => ((int)value).ToString("n0")
		});
	}

	/// <summary>
	/// Sealed so the PvP rules and the pointmatch rules are always the same object source.
	/// </summary>
	protected sealed override PvpModeRules GetPvpModeRules()
	{
		return GetPointmatchModeRules();
	}

	protected override bool ForceScoreboardDisplay()
	{
		// The scoreboard is forced open whenever the local player has a respawn delay, which is
		// the state where Update shows the respawn and ship widgets inside it.
		return SimMode.LocalPlayerRespawnDelayRemaining.HasValue;
	}

	/// <summary>
	/// Lets subclasses pause or resume the score label's own updating; _scoreLbl exists only after
	/// CreateModeSpecificGui has created it.
	/// </summary>
	protected void EnableScoreLabelUpdating(bool updatingEnabled)
	{
		_scoreLbl.UpdatingEnabled = updatingEnabled;
	}
}
