/*
 * Builds the co-op career lobby settings: synced drop lists, toggles and a seed box, plus a
 * host-only row for picking a save game whose name is shared with every client by RPC. Each
 * setting row gets a delegate that returns true only while the save-name label is empty.
 * CanSelectShip reads the same label, so showing a save name also ties those rows and removes ship
 * picking. Player join, leave and team-change events raise the base class's change notifications.
 * At launch CreateMPGameInit returns either a LoadGameInit holding the save's bytes or a
 * CareerInit built from the chosen settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Multiplayer;
using Garvetix.Ships;
using Halfling;
using Halfling.Events;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Serialization;

namespace Garvetix.Modes.Career;

[MPGameModeConfig("Career", "CareerModeConfig/Name", "CareerModeConfig/DescriptionMP", LobbyType.CoOp, SortOrder = 0)]
internal class CareerMPModeConfigGui : MPModeConfigGui
{
	protected readonly Wrapper<int> _maxPlayers;

	protected readonly Wrapper<MapSize> _mapSize;

	protected readonly Wrapper<CombatDifficultyRules> _combatDifficulty;

	protected readonly Wrapper<EconDifficultyRules> _econDifficulty;

	protected readonly Wrapper<CrewScarcityRules> _crewScarcity;

	protected readonly Wrapper<bool> _disableCrewConstruction;

	protected readonly Wrapper<bool> _disableExploration;

	protected readonly Wrapper<bool> _disableSalvaging;

	protected readonly Wrapper<bool> _disableNebulas;

	protected readonly Wrapper<ulong> _galaxySeed;

	private readonly Label _loadGameNameLbl;

	private readonly Button _clearLoadedGameBtn;

	/// <summary>
	/// Null means a new career is set up; a path means the save at that path is loaded instead of
	/// using the settings.
	/// </summary>
	private AbsolutePath _loadGamePath;

	private readonly RpcActionInvoker<string> _setLoadGameNameRpc;

	public override ISprite Icon => Rules.Icon;

	public override int MaxPlayers => _maxPlayers.Value;

	public override bool AllowAIPlayers => false;

	public override bool CanUseCountdown => false;

	public CareerModeRules Rules => GameApp.Rules.CareerMode;

	public CareerMPModeConfigGui(IGameInfo gameInfo)
		: base(gameInfo)
	{
		// Enumerable.Range(2, Rules.MaxPlayers - 1) yields 2 through MaxPlayers (e.g. 4 gives
		// {2,3,4}), with the maximum as default. Teams changed is raised too, because the valid
		// team range and GetNewPlayerTeam both read this value.
		_maxPlayers = CreateSyncedDropList(Strings.KeyString("CareerModeConfig/MaxPlayers"), Strings.KeyString("CareerModeConfig/MaxPlayersTip"), new List<int>(Enumerable.Range(2, Rules.MaxPlayers - 1)), Rules.MaxPlayers, (int i) => new SimpleTextProvider(i.ToString()), "CareerMaxPlayers", delegate(object sender, ValueChangedEventArgs<int> e)
		{
			InvokeMaxPlayersChanged(e);
			InvokeTeamsChanged();
		}, null, 100, addToTopOfParent: false, forMPHost: true, null, null, null, isReadySetting: false);
		// The default is the first level flagged IsDefault; LINQ First throws if no level has the
		// flag.
		_combatDifficulty = CreateSyncedDropList(Strings.KeyString("CareerModeConfig/CombatDifficulty"), Strings.KeyString("CareerModeConfig/CombatDifficultyTip"), Rules.CombatDifficultyLevels, Rules.CombatDifficultyLevels.First((CombatDifficultyRules cdr) => cdr.IsDefault), (CombatDifficultyRules cdr) => cdr.NameKey, "CombatDifficulty", null, (CombatDifficultyRules cdr) => cdr.TipKey, 200, addToTopOfParent: true, forMPHost: true, null, null, () => string.IsNullOrEmpty(_loadGameNameLbl.Text), isReadySetting: true);
		// Funds depend on the chosen level's StartingMoney and ConstructionMode, so changing it
		// raises the funds notification.
		_econDifficulty = CreateSyncedDropList(Strings.KeyString("CareerModeConfig/EconDifficulty"), Strings.KeyString("CareerModeConfig/EconDifficultyTip"), Rules.EconDifficultyLevels, Rules.EconDifficultyLevels.First((EconDifficultyRules edr) => edr.IsDefault), (EconDifficultyRules edr) => edr.NameKey, "EconDifficulty", delegate
		{
			InvokePlayerFundsChanged();
		}, (EconDifficultyRules edr) => edr.TipKey, 210, addToTopOfParent: true, forMPHost: true, null, null, () => string.IsNullOrEmpty(_loadGameNameLbl.Text), isReadySetting: true);
		// Map size has no IsDefault flag and defaults to the first entry.
		_mapSize = CreateSyncedDropList(Strings.KeyString("CareerModeConfig/MapSize"), Strings.KeyString("CareerModeConfig/MapSizeTip"), Rules.MapSizes, Rules.MapSizes[0], (MapSize ms) => ms.NameKey, "MapSize", null, (MapSize ms) => ms.TipKey, 300, addToTopOfParent: true, forMPHost: false, null, null, () => string.IsNullOrEmpty(_loadGameNameLbl.Text), isReadySetting: true);
		_crewScarcity = CreateSyncedDropList(Strings.KeyString("CareerModeConfig/CrewScarcity"), Strings.KeyString("CareerModeConfig/CrewScarcityTip"), Rules.CrewScarcityLevels, Rules.CrewScarcityLevels.First((CrewScarcityRules csr) => csr.IsDefault), (CrewScarcityRules csr) => csr.NameKey, "CrewScarcity", null, (CrewScarcityRules csr) => csr.TipKey, 310, addToTopOfParent: true, forMPHost: false, null, null, () => string.IsNullOrEmpty(_loadGameNameLbl.Text), isReadySetting: true);
		_disableCrewConstruction = CreateSyncedToggleButton(Strings.KeyString("CareerModeConfig/DisableCrewConstruction"), Strings.KeyString("CareerModeConfig/DisableCrewConstructionTip"), defaultValue: false, "DisableCrewConstruction", null, 400, addToTopOfParent: true, forMPHost: false, null, null, () => string.IsNullOrEmpty(_loadGameNameLbl.Text), isReadySetting: true);
		// The extra delegate reads the crew-construction toggle, so this row depends on that
		// toggle's value.
		_disableSalvaging = CreateSyncedToggleButton(Strings.KeyString("CareerModeConfig/DisableSalvaging"), Strings.KeyString("CareerModeConfig/DisableSalvagingTip"), defaultValue: false, "DisableSalvaging", null, 405, addToTopOfParent: true, forMPHost: false, null, () => _disableCrewConstruction.Value, () => string.IsNullOrEmpty(_loadGameNameLbl.Text), isReadySetting: true);
		_disableExploration = CreateSyncedToggleButton(Strings.KeyString("CareerModeConfig/DisableExploration"), Strings.KeyString("CareerModeConfig/DisableExplorationTip"), defaultValue: false, "DisableExploration", null, 410, addToTopOfParent: true, forMPHost: false, null, null, () => string.IsNullOrEmpty(_loadGameNameLbl.Text), isReadySetting: true);
		_disableNebulas = CreateSyncedToggleButton(Strings.KeyString("CareerModeConfig/DisableNebulas"), Strings.KeyString("CareerModeConfig/DisableNebulasTip"), defaultValue: false, "DisableNebulas", null, 415, addToTopOfParent: true, forMPHost: false, null, null, () => string.IsNullOrEmpty(_loadGameNameLbl.Text), isReadySetting: true);
		// Only the host rolls a random starting seed; other instances start at 0 and hold the
		// synced value.
		_galaxySeed = CreateSyncedUInt64NumberBox(Strings.KeyString("CareerModeConfig/GalaxySeed"), Strings.KeyString("CareerModeConfig/GalaxySeedTip"), 0uL, ulong.MaxValue, gameInfo.IsHost ? App.Rand.UInt64() : 0, "GalaxySeed", null, 500, forMPHost: false, null, () => string.IsNullOrEmpty(_loadGameNameLbl.Text));
		// Prototype instances stop here, so the load row, label, RPC and player subscriptions are
		// never created for them.
		if (gameInfo.IsPrototype)
		{
			return;
		}
		LayoutBox layoutBox = new LayoutBox();
		layoutBox.Height = 50f;
		layoutBox.DockedChildren.BorderPadding = new Borders(5f);
		layoutBox.DockedChildren.RemainderPadding = new Borders(10f, 0f, 10f, 0f);
		AddChild(layoutBox);
		Button button = new Button();
		// Only the host's button takes input, so only the host can pick a save.
		button.SelfInputActive = gameInfo.IsHost;
		button.TextProvider = Strings.KeyString("CreativeModeConfig/LoadGame");
		button.DockMode = DockMode.Left;
		button.AutoSize.AutoWidthMode = AutoSizeMode.GrowAndShrink;
		button.AutoSize.WidthPadding = 20f;
		button.Clicked += OnLoadGameClicked;
		layoutBox.DockedChildren.Add(button);
		// The clear button exists only on the host, which is also the only side whose load button
		// takes input.
		if (gameInfo.IsHost)
		{
			_clearLoadedGameBtn = new Button();
			_clearLoadedGameBtn.SelfActive = false;
			_clearLoadedGameBtn.Text = "X";
			_clearLoadedGameBtn.Width = 38f;
			_clearLoadedGameBtn.DockMode = DockMode.Right;
			_clearLoadedGameBtn.Clicked += OnClearLoadedGameClicked;
			layoutBox.DockedChildren.Add(_clearLoadedGameBtn);
		}
		_loadGameNameLbl = new Label();
		_loadGameNameLbl.AnchorRect = AnchorPresets.Fill;
		_loadGameNameLbl.TextRenderer.FontSize = 20;
		_loadGameNameLbl.TextRenderer.HAlignment = HAlignment.Left;
		layoutBox.AddChild(_loadGameNameLbl);
		// The RPC can be sent only by the host. SetLoadGameName applies the received name on each
		// receiver.
		_setLoadGameNameRpc = gameInfo.RpcManager.RegisterRpc<string>(SetLoadGameName, "SetLoadGameName", TransmitMode.Accumulated, 0, RpcAccessibility.FromHostOnly);
		// Existing players are replayed through OnPlayerAdded, so every player ends up with a
		// TeamChanged subscription.
		WeakEventHandler.Subscribe<IGameInfo, PlayerEventArgs>(gameInfo, "PlayerAdded", OnPlayerAdded, allowNonPublic: false);
		WeakEventHandler.Subscribe<IGameInfo, PlayerEventArgs>(gameInfo, "PlayerRemoved", OnPlayerRemoved, allowNonPublic: false);
		foreach (IPlayerInfo player in gameInfo.Players)
		{
			OnPlayerAdded(null, new PlayerEventArgs(player));
		}
	}

	public override int GetNewPlayerTeam()
	{
		// Picks the team with the fewest players. The strict < keeps the lowest index on ties.
		// Example with max 3 and counts {1,0,0}: team 1 is chosen. The result stays -1 only if max
		// players is 0 or less.
		int result = -1;
		int fewestPlayers = int.MaxValue;
		for (int i = 0; i < _maxPlayers.Value; i++)
		{
			int teamPlayerCount = _gameInfo.Players.Count((IPlayerInfo p) => p.Team == i);
			if (teamPlayerCount < fewestPlayers)
			{
				result = i;
				fewestPlayers = teamPlayerCount;
			}
		}
		return result;
	}

	/// <summary>
	/// One ship for the first member of a team while no save is chosen; none otherwise.
	/// </summary>
	public override int GetMaxShipsForPlayer(IPlayerInfo player)
	{
		if (!CanSelectShip(player))
		{
			return 0;
		}
		return 1;
	}

	public override bool CanAssignPlayerShips(IPlayerInfo player)
	{
		// With no local player there is nothing to compare against, so assignment is refused.
		if (_gameInfo.LocalPlayer != null)
		{
			return _gameInfo.LocalPlayer.Team == player.Team;
		}
		return false;
	}

	public override bool CanPlayerAssignShips(IPlayerInfo fromPlayer, IPlayerInfo forPlayer)
	{
		return fromPlayer.Team == forPlayer.Team;
	}

	public override bool CanSeePlayerShips(IPlayerInfo player)
	{
		return CanSelectShip(player);
	}

	/// <summary>
	/// Unlimited construction returns int.MaxValue before the ship check. Otherwise the value is
	/// starting money minus ship value, e.g. 1000 - 1200 = -200, which makes CanPlayerReady fail.
	/// </summary>
	public override int GetPlayerRemainingFunds(IPlayerInfo player)
	{
		if (_econDifficulty.Value.ConstructionMode == ConstructionMode.Unlimited)
		{
			return int.MaxValue;
		}
		if (!CanSelectShip(player))
		{
			return 0;
		}
		return _econDifficulty.Value.StartingMoney - player.TotalShipValue;
	}

	public override string GetPlayerRemainingFundsText(IPlayerInfo player, out ITextProvider tooltip)
	{
		// Unlimited mode shows a formatted 0 with its own tooltip instead of the base text.
		if (_econDifficulty.Value.ConstructionMode == ConstructionMode.Unlimited)
		{
			tooltip = Strings.KeyString("GameSetupScreen/FundsRemainingTip");
			return Strings.FormatText("GameSetupScreen/FundsRemainingFmt", 0);
		}
		return base.GetPlayerRemainingFundsText(player, out tooltip);
	}

	/// <summary>
	/// Any ship value is allowed.
	/// </summary>
	public override Range<int> GetShipValueRange(IPlayerInfo player, int shipIndex)
	{
		return new Range<int>(0, int.MaxValue);
	}

	public override bool IncludeShipTechsCost()
	{
		return true;
	}

	public override bool CanSeeTeam(int team)
	{
		// Valid teams are 0 to max players minus 1; the same rule appears in IsCurrentTeamValid
		// and CanPlayerJoinTeam.
		if (team >= 0)
		{
			return team < _maxPlayers.Value;
		}
		return false;
	}

	public override bool IsCurrentTeamValid(IPlayerInfo player)
	{
		if (player.Team >= 0)
		{
			return player.Team < _maxPlayers.Value;
		}
		return false;
	}

	public override bool CanPlayerJoinTeam(IPlayerInfo player, int team, bool requestedByHost)
	{
		if (team >= 0)
		{
			return team < _maxPlayers.Value;
		}
		return false;
	}

	public override ITextProvider GetTeamName(int team)
	{
		// Names are 1-based: team 0 with two players uses the shared format with 1.
		if (_gameInfo.Players.Count((IPlayerInfo p) => p.Team == team) > 1)
		{
			return Strings.KeyStringFmt("CareerModeConfig/SharedPlayerTeamFmt", team + 1);
		}
		return Strings.KeyStringFmt("CareerModeConfig/PlayerTeamFmt", team + 1);
	}

	public override bool IsShipLegal(IPlayerInfo player, int shipIndex, Ship ship)
	{
		// GetMaxShipsForPlayer returns at most 1 in this class, so the range check is skipped and
		// only Rules.IsShipDesignLegal decides.
		Range<int> shipValueRange = GetShipValueRange(player, shipIndex);
		if (GetMaxShipsForPlayer(player) > 1)
		{
			int totalBlueprintCost = ship.GetTotalBlueprintCost();
			if (totalBlueprintCost < shipValueRange.Min || totalBlueprintCost > shipValueRange.Max)
			{
				return false;
			}
		}
		return Rules.IsShipDesignLegal(ship);
	}

	public override bool CanPlayerReady(IPlayerInfo player)
	{
		// A player who should pick a ship must have one, and no one may be over budget.
		if (CanSelectShip(player) && player.ShipCount == 0)
		{
			return false;
		}
		if (GetPlayerRemainingFunds(player) < 0)
		{
			return false;
		}
		return true;
	}

	public override int GetNotReadyTeam(IPlayerInfo player)
	{
		return player.Team;
	}

	public override bool ValidateGameLaunch()
	{
		// The chosen save may have been removed since it was picked; the host is told and launch
		// is blocked.
		if (_loadGamePath != null && !System.IO.File.Exists((string)_loadGamePath))
		{
			OneButtonDialog.Show(Strings.GetText("GameSetupScreen/GameDoesntExist"));
			return false;
		}
		return true;
	}

	public override GameInit CreateMPGameInit(List<MPPlayerInit> players, ulong randSeed)
	{
		// A loaded save uses the file's raw bytes and ignores every setting row.
		if (_loadGamePath != null)
		{
			byte[] data = System.IO.File.ReadAllBytes((string)_loadGamePath);
			return new LoadGameInit(players, data);
		}
		// Selections are sent as their indices in the rule arrays; Array.IndexOf gives -1 for a
		// value not found.
		return new CareerInit(players, Array.IndexOf(Rules.MapSizes, _mapSize.Value), Array.IndexOf(Rules.CombatDifficultyLevels, _combatDifficulty.Value), Array.IndexOf(Rules.EconDifficultyLevels, _econDifficulty.Value), Array.IndexOf(Rules.CrewScarcityLevels, _crewScarcity.Value), _disableCrewConstruction.Value, _disableExploration.Value, _disableSalvaging.Value, _disableNebulas.Value, _galaxySeed.Value, starterShip: null);
	}

	public override void OnPushed()
	{
		// Each time the screen is pushed, the host rolls a fresh seed.
		if (_gameInfo.IsHost)
		{
			_galaxySeed.Value = App.Rand.UInt64();
		}
	}

	protected override void OnDisposing()
	{
		base.OnDisposing();
		// The RPC registered in the constructor is released here. Prototype instances never
		// registered it.
		_gameInfo.RpcManager.UnregisterRpc(_setLoadGameNameRpc);
	}

	protected override void OnSendingInitialGameState(MessengerID playerID)
	{
		base.OnSendingInitialGameState(playerID);
		// Sends the current save name, or the empty string, only to the joining player so their
		// rows and ship choice match.
		_setLoadGameNameRpc.Invoke(_loadGameNameLbl.Text, RpcReceivers.Single(playerID));
	}

	private async void OnLoadGameClicked(object sender, EventArgs e)
	{
		// The save's mode name comes from the serializer attribute's TypeName, falling back to the
		// literal. The dialog lists only saves of that mode, and the header is checked again after
		// a file is chosen.
		string mode = typeof(CareerGameModeManager).GetCustomAttribute<SerialDerivedTypeAttribute>(inherit: false).TypeName ?? "CareerGameModeManager";
		if (await LoadSaveGameDialog.Show(LoadSaveGameDialogMode.Load, null, (string m) => m == mode) is string text)
		{
			GameSaveHandler.SaveHeaderInfo headerInfo = GameRoot.GetHeaderInfo(text);
			if (mode == headerInfo.Mode)
			{
				_loadGamePath = new AbsolutePath(text);
				// Broadcasts the file name without extension. Ready-setting changed is raised
				// because the rows' delegates depend on whether a save is shown.
				_setLoadGameNameRpc.Invoke(_loadGamePath.FilenameWithoutExtension, default(RpcReceivers));
				InvokeReadySettingChanged();
				_clearLoadedGameBtn.SelfActive = true;
			}
		}
	}

	private void OnClearLoadedGameClicked(object sender, EventArgs e)
	{
		// The empty name restores new-game setup on every receiver.
		_loadGamePath = null;
		_setLoadGameNameRpc.Invoke("", default(RpcReceivers));
		InvokeReadySettingChanged();
		_clearLoadedGameBtn.SelfActive = false;
	}

	private void SetLoadGameName(string name)
	{
		// The label text is the shared state that CanSelectShip and the row delegates read, so
		// ship limits and previews are refreshed.
		_loadGameNameLbl.Text = name;
		InvokeMaxShipsChanged();
		InvokeShipPreviewChanged();
	}

	private void OnPlayerAdded(object sender, PlayerEventArgs e)
	{
		InvokeShipAssignabilityChanged();
		WeakEventHandler.Subscribe<IPlayerInfo, EventArgs>(e.Player, "TeamChanged", OnPlayerTeamChanged, allowNonPublic: false);
	}

	private void OnPlayerRemoved(object sender, PlayerEventArgs e)
	{
		InvokeShipAssignabilityChanged();
		// Mirrors OnPlayerAdded so departed players no longer raise team-change notifications.
		WeakEventHandler.Unsubscribe<IPlayerInfo, EventArgs>(e.Player, "TeamChanged", OnPlayerTeamChanged);
	}

	private void OnPlayerTeamChanged(object sender, EventArgs e)
	{
		// A team change can change a player's IndexOnTeam, and with it ship eligibility, funds and
		// team naming.
		InvokeMaxShipsChanged();
		InvokeShipAssignabilityChanged();
		InvokeShipPreviewChanged();
		InvokeTeamsChanged();
	}

	private bool CanSelectShip(IPlayerInfo player)
	{
		// Only the first member of each team, e.g. not a second teammate, picks a ship, and only
		// while no save is shown.
		if (player.IndexOnTeam == 0)
		{
			return string.IsNullOrEmpty(_loadGameNameLbl.Text);
		}
		return false;
	}
}
