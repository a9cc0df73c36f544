/*
 * Runs the player-facing side of a points-based PvP match. It builds the score, rank, respawn and
 * ship-slot widgets and refreshes them on each Update from the sim mode's rank, score and respawn
 * delay. It turns button clicks into inputs queued on the net manager. The nested input types'
 * Execute methods re-check the slot, the design's legality and the funds. They then change the
 * ship lists in the shared Init, so every peer that applies the same inputs ends with the same
 * lists. Remaining funds are always computed from Init.TeamFunds minus ship costs and are never
 * stored. Update relies on the respawn widgets that CreateModeSpecificGui creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garvetix.Ai;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Modes.MultiPlayer.Pvp.Pointmatch;

/// <summary>
/// Base for point-scoring PvP modes. Subclasses supply the rules through GetPointmatchModeRules,
/// and this class adds the HUD, scoreboard columns and the ship buy, change and remove flow.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal abstract class PointmatchGameModeManager : PvpGameModeManager
{
	private ScoreLabel _scoreLbl;

	private Label _rankLbl;

	private Label _respawnCountdownLbl;

	private LayoutBox _respawnBtnBox;

	private Button _respawnBtn;

	private Label _remainingFundsLbl;

	protected abstract PointmatchModeRules GetPointmatchModeRules();

	public PointmatchModeRules Rules => GetPointmatchModeRules();

	public PointmatchSimModeManager SimMode => (PointmatchSimModeManager)Sim.Mode;

	public PointmatchInit Init => (PointmatchInit)base.Init;

	/// <summary>
	/// Starts as an empty, unattached box. When ship changes are not allowed, Dispose and Update
	/// still find a non-null box with no children.
	/// </summary>
	private LayoutBox<ShipButton, Widget> _shipButtons = new LayoutBox<ShipButton, Widget>();

	protected PointmatchGameModeManager(GameRoot game, PointmatchInit init)
		: base(game, init)
	{
	}

	[GenericConstructor]
	protected PointmatchGameModeManager(GenericSerialReader reader)
		: base(reader)
	{
	}

	/// <summary>
	/// Ship buttons are disposed explicitly after the base teardown. When no slots were created,
	/// the loop runs over an empty box.
	/// </summary>
	public override void Dispose()
	{
		base.Dispose();
		if (_shipButtons != null)
		{
			foreach (ShipButton shipButton in _shipButtons.Children)
			{
				shipButton.Dispose();
			}
		}
	}

	public override void Update()
	{
		base.Update();
		if (_rankLbl != null)
		{
			// The rank number becomes part of a localization key, so rank 2 reads the key ending
			// in "/Ranks/2".
			_rankLbl.TextProvider = Strings.KeyString($"{GetKeyStringGroup()}/Ranks/{SimMode.GetTeamRank(base.Game.LocalPlayerState.Team)}");
		}
		if (SimMode.LocalPlayerRespawnDelayRemaining.HasValue)
		{
			bool playerAutoRespawn = SimMode.GetPlayerAutoRespawn(base.Game.LocalPlayerIndex);
			// The countdown shows while delay remains, or at any time when auto-respawn is on.
			// Once the delay reaches zero without auto-respawn, the respawn button replaces it.
			if (SimMode.LocalPlayerRespawnDelayRemaining.Value > 0f || playerAutoRespawn)
			{
				// The remaining delay is divided by Sim.ClockScale before it becomes a
				// whole-number countdown, so the display follows the sim clock rate.
				int num = (int)Mathx.Ceiling((float)(SimMode.LocalPlayerRespawnDelayRemaining.Value / Sim.ClockScale));
				_respawnCountdownLbl.Text = (playerAutoRespawn ? Strings.FormatText(GetKeyStringGroup() + "/RespawnCountdownFmt", num) : Strings.FormatText(GetKeyStringGroup() + "/CanRespawnCountdownFmt", num));
				_respawnCountdownLbl.SelfActive = true;
				_respawnBtnBox.SelfActive = false;
			}
			else
			{
				_respawnCountdownLbl.SelfActive = false;
				_respawnBtnBox.SelfActive = true;
				// The button stays visible but only accepts input while the sim mode says this
				// player may respawn.
				_respawnBtn.SelfInputActive = SimMode.CanPlayerRespawn(base.Game.LocalPlayerIndex);
			}
			if (_shipButtons != null)
			{
				_shipButtons.SelfActive = true;
			}
			if (_remainingFundsLbl != null)
			{
				int playerRemainingFunds = GetPlayerRemainingFunds(base.Game.LocalPlayerIndex);
				// A negative balance uses a separate format key, so overspending shows differently
				// from a normal balance.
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
		}
		else
		{
			// With no respawn delay pending, the whole respawn and ship-purchase panel is hidden.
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
	}

	/// <summary>
	/// Accepts anything the base accepts, plus this class's three input types. Without this, they
	/// would be rejected before Execute runs.
	/// </summary>
	public override bool AllowMPInput(MPInput mpInput)
	{
		if (!base.AllowMPInput(mpInput) && !(mpInput is MPSetAutoRespawnInput) && !(mpInput is MPSetShipInput))
		{
			return mpInput is MPRemoveShipInput;
		}
		return true;
	}

	/// <summary>
	/// Derives a player's remaining budget from the Init data on every call, and the result may be
	/// negative. With shared funds, all teammates' ship costs are subtracted from one pool. For
	/// example, 1000 funds, with teammates spending 300 and 450, leaves 250.
	/// </summary>
	public int GetPlayerRemainingFunds(int playerIndex)
	{
		MPPlayerInit mPPlayerInit = Init.Players[playerIndex];
		if (Init.ShareTeamFunds)
		{
			int num = Init.TeamFunds;
			for (int i = 0; i < Init.Players.Count; i++)
			{
				// The loop includes playerIndex itself, because its team always equals its own.
				if (base.Game.GetPlayerState(playerIndex).Team == base.Game.GetPlayerState(i).Team)
				{
					foreach (MPShipInit ship in Init.Players[i].Ships)
					{
						num -= ship.ShipCost;
					}
				}
			}
			return num;
		}
		// Without shared funds, team funds are split evenly among team members who have not
		// forfeited, using integer division; 1000 funds over 3 players gives 333 each. If every
		// member of the team has forfeited, the count is taken as one.
		int num2 = Init.TeamFunds / Math.Max(_CountPlayersOnTeam(), 1);
		foreach (MPShipInit ship2 in mPPlayerInit.Ships)
		{
			num2 -= ship2.ShipCost;
		}
		return num2;
		// A local function that captures playerIndex. It counts same-team players who have not
		// forfeited, so the shares of the remaining members grow when a teammate forfeits.
		int _CountPlayersOnTeam()
		{
			int num3 = 0;
			for (int j = 0; j < Init.Players.Count; j++)
			{
				if (base.Game.GetPlayerState(playerIndex).Team == base.Game.GetPlayerState(j).Team && !HasPlayerForfeited(j))
				{
					num3++;
				}
			}
			return num3;
		}
	}

	/// <summary>
	/// Adds the HUD labels and the respawn and ship panels. The respawn countdown, respawn button,
	/// ship slots and funds label are docked at the bottom of _scoreboardBox.
	/// </summary>
	protected override void CreateModeSpecificGui()
	{
		base.CreateModeSpecificGui();
		// A local player whose Init team is -1 gets none of these widgets, and those fields stay
		// null.
		if (Init.Players[base.Game.LocalPlayerIndex].Team == -1)
		{
			return;
		}
		// The score sits at x -55 with its right edge anchored, and the rank sits at x +55 with
		// its left edge anchored. Small captions sit 28 units lower, at y 34.
		_scoreLbl = new ScoreLabel(this);
		_scoreLbl.AnchorRect = AnchorPresets.TopCenter;
		_scoreLbl.Location = new Vector2D(-55f, 6f);
		_scoreLbl.AutoSize.AutoWidthMode = AutoSizeMode.UseSizeRequest;
		_scoreLbl.AutoSize.AutoHeightMode = AutoSizeMode.UseSizeRequest;
		_scoreLbl.AutoSize.Anchor = new Vector2D(1f, 0f);
		_scoreLbl.TextRenderer.FontSize = 24;
		_scoreLbl.TextRenderer.HAlignment = HAlignment.Right;
		_scoreLbl.TextRenderer.VAlignment = VAlignment.Top;
		_scoreLbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_scoreLbl.TextRenderer.OversizeMode = OversizeMode.None;
		_scoreLbl.ToolTips.TextProvider = Strings.KeyString(GetKeyStringGroup() + "/PointsTip");
		_scoreLbl.ToolTipDisplay = base.Game.Gui.ToolTipLabelBelow;
		base.Game.Gui.RootWidget.AddChild(_scoreLbl);
		// Each HUD label is registered as an indicator blocker as well as added to the root
		// widget.
		base.Game.Gui.IndicatorBlockers.Add(_scoreLbl);
		Label label = new Label();
		label.TextProvider = Strings.KeyString(GetKeyStringGroup() + "/Points");
		label.AnchorRect = AnchorPresets.TopCenter;
		label.Location = new Vector2D(-55f, 34f);
		label.AutoSize.AutoWidthMode = AutoSizeMode.UseSizeRequest;
		label.AutoSize.AutoHeightMode = AutoSizeMode.UseSizeRequest;
		label.AutoSize.Anchor = new Vector2D(1f, 0f);
		label.TextRenderer.FontSize = 12;
		label.TextRenderer.HAlignment = HAlignment.Right;
		label.TextRenderer.VAlignment = VAlignment.Top;
		label.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
		label.TextRenderer.OversizeMode = OversizeMode.None;
		label.ToolTips.TextProvider = Strings.KeyString(GetKeyStringGroup() + "/PointsTip");
		label.ToolTipDisplay = base.Game.Gui.ToolTipLabelBelow;
		base.Game.Gui.RootWidget.AddChild(label);
		base.Game.Gui.IndicatorBlockers.Add(label);
		_rankLbl = new Label();
		_rankLbl.AnchorRect = AnchorPresets.TopCenter;
		_rankLbl.Location = new Vector2D(55f, 6f);
		_rankLbl.AutoSize.AutoWidthMode = AutoSizeMode.UseSizeRequest;
		_rankLbl.AutoSize.AutoHeightMode = AutoSizeMode.UseSizeRequest;
		_rankLbl.AutoSize.Anchor = new Vector2D(0f, 0f);
		_rankLbl.TextRenderer.FontSize = 24;
		_rankLbl.TextRenderer.HAlignment = HAlignment.Left;
		_rankLbl.TextRenderer.VAlignment = VAlignment.Top;
		_rankLbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_rankLbl.TextRenderer.OversizeMode = OversizeMode.None;
		base.Game.Gui.RootWidget.AddChild(_rankLbl);
		base.Game.Gui.IndicatorBlockers.Add(_rankLbl);
		Label label2 = new Label();
		label2.TextProvider = Strings.KeyString(GetKeyStringGroup() + "/Place");
		label2.AnchorRect = AnchorPresets.TopCenter;
		label2.Location = new Vector2D(55f, 34f);
		label2.AutoSize.AutoWidthMode = AutoSizeMode.UseSizeRequest;
		label2.AutoSize.AutoHeightMode = AutoSizeMode.UseSizeRequest;
		label2.AutoSize.Anchor = new Vector2D(0f, 0f);
		label2.TextRenderer.FontSize = 12;
		label2.TextRenderer.HAlignment = HAlignment.Left;
		label2.TextRenderer.VAlignment = VAlignment.Top;
		label2.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
		label2.TextRenderer.OversizeMode = OversizeMode.None;
		base.Game.Gui.RootWidget.AddChild(label2);
		base.Game.Gui.IndicatorBlockers.Add(label2);
		_respawnCountdownLbl = new Label();
		_respawnCountdownLbl.DockMode = DockMode.Bottom;
		_respawnCountdownLbl.Height = 64f;
		_respawnCountdownLbl.TextRenderer.FontSize = 24;
		_respawnCountdownLbl.TextRenderer.HAlignment = HAlignment.Center;
		_respawnCountdownLbl.TextRenderer.VAlignment = VAlignment.Middle;
		_respawnCountdownLbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_respawnCountdownLbl.TextRenderer.OversizeMode = OversizeMode.None;
		_respawnCountdownLbl.SelfActive = false;
		_scoreboardBox.DockedChildren.Add(_respawnCountdownLbl);
		_respawnBtnBox = new LayoutBox();
		_respawnBtnBox.NineSlice.Flags = NineSliceFlags.None;
		_respawnBtnBox.DockMode = DockMode.Bottom;
		_respawnBtnBox.AutoSize.AutoHeightMode = AutoSizeMode.UseSizeRequest;
		_respawnBtnBox.Children.LayoutAlgorithm = LayoutAlgorithms.CenterMiddleByRow;
		_respawnBtnBox.Children.BorderPadding = new Borders(0f, 10f, 0f, 10f);
		_respawnBtnBox.SelfActive = false;
		_respawnBtnBox.InputBlockMode = InputBlockMode.Block;
		_scoreboardBox.DockedChildren.Add(_respawnBtnBox);
		_respawnBtn = new Button();
		_respawnBtn.TextProvider = Strings.KeyString(GetKeyStringGroup() + "/Respawn");
		_respawnBtn.Height = 44f;
		_respawnBtn.AutoSize.AutoWidthMode = AutoSizeMode.UseSizeRequest;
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
		// Without ship changes, the method stops here. _shipButtons keeps its empty initial box,
		// and _remainingFundsLbl stays null.
		if (!Init.AllowChangeShips)
		{
			return;
		}
		_shipButtons = new LayoutBox<ShipButton, Widget>();
		_shipButtons.NineSlice.Flags = NineSliceFlags.None;
		_shipButtons.DockMode = DockMode.Bottom;
		_shipButtons.AutoSize.AutoHeightMode = AutoSizeMode.UseSizeRequest;
		_shipButtons.Children.LayoutAlgorithm = LayoutAlgorithms.CenterMiddleByRow;
		_shipButtons.Children.BorderPadding = new Borders(0f, 10f, 0f, 0f);
		_shipButtons.Children.WidgetPadding = new Vector2D(10f, 10f);
		_shipButtons.SelfActive = false;
		_shipButtons.InputBlockMode = InputBlockMode.Block;
		_scoreboardBox.DockedChildren.Add(_shipButtons);
		MPPlayerInit mPPlayerInit = Init.Players[base.Game.LocalPlayerIndex];
		// One button per slot up to MaxShipsPerPlayer. Owned ships fill the first slots, the next
		// slot is addable and the rest are empty. For example, a maximum of 4 with 2 ships gives
		// HasShip, HasShip, EmptyAddable, Empty.
		for (int num = 0; num < Init.MaxShipsPerPlayer; num++)
		{
			ShipButton shipButton = new ShipButton(ShipButton.ChangeStyle.LeftClick, playerMayRemove: false);
			if (num < mPPlayerInit.Ships.Count)
			{
				shipButton.SetHasShip(mPPlayerInit.Ships[num]);
			}
			else if (num == mPPlayerInit.Ships.Count)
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
		_remainingFundsLbl.DockMode = DockMode.Bottom;
		_remainingFundsLbl.Height = 42f;
		_remainingFundsLbl.TextRenderer.XmlFormatting = true;
		_remainingFundsLbl.TextRenderer.VAlignment = VAlignment.Top;
		_remainingFundsLbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
		_scoreboardBox.DockedChildren.Add(_remainingFundsLbl);
	}

	/// <summary>
	/// Async void handler. It waits for the library dialog and then queues a set-ship input for the
	/// slot matching this button's position in the box.
	/// </summary>
	private async void OnAddOrChangeShipClicked(object sender, EventArgs e)
	{
		// Auto-respawn is turned off before the ship list changes.
		base.Game.NetManager.EnqueueInput(new MPSetAutoRespawnInput(autoRespawn: false));
		ShipButton shipButton = (ShipButton)sender;
		int playerIndex = _shipButtons.Children.IndexOf(shipButton);
		MPPlayerInit mPPlayerInit = Init.Players[base.Game.LocalPlayerIndex];
		int playerRemainingFunds = GetPlayerRemainingFunds(base.Game.LocalPlayerIndex);
		// Replacing an owned ship adds its cost back, so the new pick can use that money too.
		if (shipButton.Mode == ShipButton.ShipButtonMode.HasShip)
		{
			playerRemainingFunds += mPPlayerInit.Ships[playerIndex].ShipCost;
		}
		// The dialog's budget is the lower of the remaining funds and the per-ship cap.
		string shipPath = await ShipLibraryDialog.Show(ShipDialogMode.Buy, null, Mathx.Min(playerRemainingFunds, Init.MaxShipValue));
		// A null path or a design that fails to load ends the handler without queuing anything.
		if (shipPath == null)
		{
			return;
		}
		using Ship ship = Ship.TryLoad(shipPath);
		if (ship == null)
		{
			return;
		}
		// Checked locally for an immediate message. MPSetShipInput.Execute repeats the check when
		// the input is applied.
		if (!IsShipLegal(base.Game.LocalPlayerIndex, playerIndex, ship))
		{
			OneButtonDialog.Show(Strings.GetText("GameSetupScreen/InvalidShip"));
			return;
		}
		// The design and a 64x64 icon, read from the same path, are sent as bytes, so receivers
		// don't need the file.
		byte[] array;
		using (MemoryStream memoryStream = new MemoryStream())
		{
			ship.SaveDesign(memoryStream);
			array = memoryStream.ToArray();
		}
		byte[] array2;
		using (TextureData textureData = TextureData.LoadFrom(shipPath))
		{
			using MemoryStream memoryStream2 = new MemoryStream();
			textureData.Resize(64, 64, ResizeMode.ScaleToFit);
			textureData.SaveTo(memoryStream2);
			array2 = memoryStream2.ToArray();
		}
		base.Game.NetManager.EnqueueInput(new MPSetShipInput(playerIndex, array, ship.Metadata.ShipName, array2));
	}

	/// <summary>
	/// The cost cap always applies. The rule set's design check runs only when
	/// Init.AllowIllegalShips is false.
	/// </summary>
	private bool IsShipLegal(int playerIndex, int shipIndex, Ship ship)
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

	/// <summary>
	/// Sends the slot index of the clicked button. Execute ignores indexes outside the current
	/// list.
	/// </summary>
	private void OnRemoveShipClicked(object sender, EventArgs e)
	{
		base.Game.NetManager.EnqueueInput(new MPSetAutoRespawnInput(autoRespawn: false));
		int shipIndex = _shipButtons.Children.IndexOf((ShipButton)sender);
		base.Game.NetManager.EnqueueInput(new MPRemoveShipInput(shipIndex));
	}

	/// <summary>
	/// The click only enables auto-respawn. The respawn itself is left to the sim mode's handling
	/// of that flag.
	/// </summary>
	private void OnRespawnClicked(object sender, EventArgs e)
	{
		base.Game.NetManager.EnqueueInput(new MPSetAutoRespawnInput(autoRespawn: true));
	}

	/// <summary>
	/// Reapplies the slot mapping that CreateModeSpecificGui uses, after the local player's list
	/// has changed. Ship inputs call it only when the local player sent them.
	/// </summary>
	private void RefreshShipButtons()
	{
		MPPlayerInit mPPlayerInit = Init.Players[base.Game.LocalPlayerIndex];
		for (int i = 0; i < _shipButtons.Children.Count; i++)
		{
			ShipButton shipButton = _shipButtons.Children[i];
			if (i < mPPlayerInit.Ships.Count)
			{
				shipButton.SetHasShip(mPPlayerInit.Ships[i]);
			}
			else if (i == mPPlayerInit.Ships.Count)
			{
				shipButton.SetEmptyAddable();
			}
			else
			{
				shipButton.SetEmpty();
			}
		}
	}

	/// <summary>
	/// Place sorts ascending, so rank 1 comes first, and each rank is shown through its
	/// localization key.
	/// </summary>
	protected override void GetScoreboardColumns(List<Scoreboard.ColumnInfo> columns)
	{
		base.GetScoreboardColumns(columns);
		columns.Add(new Scoreboard.ColumnInfo
		{
			Name = Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/Place"),
			GetValueForPlayer = (int playerIndex) => SimMode.GetPlayerRank(playerIndex),
			GetValueForTeam = (int team) => SimMode.GetTeamRank(team),
			FormatValue = (float rank) => Strings.GetText($"{GetKeyStringGroup()}/Ranks/{rank}"),
			SortAscending = true
		});
		// Points are truncated to an int and formatted with "n0". For example, 12345.7 shows as
		// "12,345" under a culture that groups with commas.
		columns.Add(new Scoreboard.ColumnInfo
		{
			Name = Strings.KeyString(GetKeyStringGroup() + "/Scoreboard/Points"),
			GetValueForPlayer = (int playerIndex) => SimMode.GetPlayerScore(playerIndex),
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
			GetValueForPlayer = (int playerIndex) => SimMode.GetPlayerScore(playerIndex),
			GetValueForTeam = (int team) => SimMode.GetTeamScore(team),
			FormatValue = (float value) => ((int)value).ToString("n0")
		});
	}

	/// <summary>
	/// Sealed, so subclasses provide rules only through GetPointmatchModeRules, and both rule
	/// accessors return the same object.
	/// </summary>
	protected sealed override PvpModeRules GetPvpModeRules()
	{
		return GetPointmatchModeRules();
	}

	/// <summary>
	/// The scoreboard is forced open while the local player has a pending respawn delay.
	/// </summary>
	protected override bool ForceScoreboardDisplay()
	{
		return SimMode.LocalPlayerRespawnDelayRemaining.HasValue;
	}

	protected void EnableScoreLabelUpdating(bool updatingEnabled)
	{
		_scoreLbl.UpdatingEnabled = updatingEnabled;
	}

	/// <summary>
	/// Sets the sender's auto-respawn flag on the sim mode. Every ship click sends false, and the
	/// respawn button sends true.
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

		public override void Execute(GameRoot game, int sourcePlayer, bool force = false)
		{
			PointmatchSimModeManager obj = (PointmatchSimModeManager)game.Sim.Mode;
			obj.SetPlayerAutoRespawn(sourcePlayer, AutoRespawn);
		}
	}

	/// <summary>
	/// Carries a serialized design, its name and icon bytes for one slot of the sending player's
	/// list.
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

		public override void Execute(GameRoot game, int sourcePlayer, bool force = false)
		{
			PointmatchGameModeManager pointmatchGameModeManager = (PointmatchGameModeManager)game.Mode;
			MPPlayerInit mPPlayerInit = pointmatchGameModeManager.Init.Players[sourcePlayer];
			int count = mPPlayerInit.Ships.Count;
			// Negative slots are dropped.
			if (ShipIndex < 0)
			{
				return;
			}
			// Indexes past the end are clamped to an append. With 2 ships, index 5 becomes 2.
			int num = Mathx.Min(ShipIndex, count);
			// An append is refused when the list already holds MaxShipsPerPlayer ships. A
			// replacement is still allowed when the list is full.
			if (num >= count && count >= pointmatchGameModeManager.Init.MaxShipsPerPlayer)
			{
				return;
			}
			int num2;
			using (MemoryStream stream = new MemoryStream(ShipData))
			{
				using Ship ship = Ship.Load(stream, ShipName, 0, force: true);
				if (!pointmatchGameModeManager.IsShipLegal(sourcePlayer, num, ship))
				{
					return;
				}
				// The cost is taken from the loaded design and not sent by the client.
				num2 = ship.TotalBlueprintCost;
			}
			int playerRemainingFunds = pointmatchGameModeManager.GetPlayerRemainingFunds(sourcePlayer);
			// A replacement adds back the old ship's cost. For example, 100 remaining plus an old
			// ship worth 400 lets a ship costing up to 500 through, subject to MaxShipValue.
			if (num < mPPlayerInit.Ships.Count)
			{
				playerRemainingFunds += mPPlayerInit.Ships[num].ShipCost;
			}
			if (num2 > playerRemainingFunds || num2 > pointmatchGameModeManager.Init.MaxShipValue)
			{
				return;
			}
			if (num < mPPlayerInit.Ships.Count)
			{
				mPPlayerInit.Ships[num] = new MPShipInit(ShipData, IconData, ShipName, num2);
			}
			else
			{
				mPPlayerInit.Ships.Add(new MPShipInit(ShipData, IconData, ShipName, num2));
			}
			// The sim mode's cached ship for this slot is refreshed after the Init list changes.
			pointmatchGameModeManager.SimMode.RefreshCachedShip(sourcePlayer, num);
			if (sourcePlayer == game.LocalPlayerIndex)
			{
				pointmatchGameModeManager.RefreshShipButtons();
			}
		}
	}

	/// <summary>
	/// Removes one slot from the sender's list, and the ships after it shift down by one.
	/// Out-of-range indexes leave the list unchanged.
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

		public override void Execute(GameRoot game, int sourcePlayer, bool force = false)
		{
			PointmatchGameModeManager pointmatchGameModeManager = (PointmatchGameModeManager)game.Mode;
			MPPlayerInit mPPlayerInit = pointmatchGameModeManager.Init.Players[sourcePlayer];
			if (ShipIndex >= 0 && ShipIndex < mPPlayerInit.Ships.Count)
			{
				mPPlayerInit.Ships.RemoveAt(ShipIndex);
				if (sourcePlayer == game.LocalPlayerIndex)
				{
					pointmatchGameModeManager.RefreshShipButtons();
				}
			}
		}
	}
}
