using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Backgrounds;
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Simulation;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Quick;
using Halfling.Network;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Serialization.Generic;
using Garvetix.Game;
using Halfling.Gui.Components.Text;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Modes.Pvp;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.GalaxyMap;
using Halfling.Gui;
using Garvetix.Ships;
using Halfling.Graphics.Text;
using Halfling.Timing;
using Halfling.Gui.Components.Children;

namespace Garvetix.Modes;

[ReflectiveSerialization(Explicit = true), SerialBaseType(Explicit = true, TypeFieldName = "Class", ValueFieldName = ""), SerialDerivedType(TypeName = "None")]
internal class GameModeManager : IDisposable, IGenericSerializable
{
	private class SimplePlayerboardDataProvider : Scoreboard.IScoreboardDataProvider
	{
		private readonly GameRoot _game;

		public NetManager NetManager => _game.NetManager;

		public SimplePlayerboardDataProvider(GameRoot game)
		{
			if (game == null)
			{
				throw new ArgumentNullException("game");
			}
			_game = game;
		}

		public bool IsPlayerDefeated(MessengerID playerID)
		{
			if (NetManager is BaseMPManager baseMPManager && baseMPManager.TryGetPlayer(playerID, out var player))
			{
				return player.HasLeftGame;
			}
			return false;
		}

		public bool IsTeamDefeated(int team)
		{
			throw new NotSupportedException();
		}
	}

	protected Scoreboard _playerboard;

	[Serialize(Optional = true)]
	protected List<int> _colorSchemeIndexes;

	[Serialize(Optional = true, OverrideSerializer = typeof(NullableSerializer), OverrideDeserializer = typeof(NullableSerializer))]
	public GameInit Init { get; private set; }

	public GameRoot Game { get; }

	public SimRoot Sim => Game.Sim;

	public virtual bool AllowSaveGame => true;

	/// <summary>
	/// Raised when the parts the players may build change (a tech unlocked, a build phase over).
	/// </summary>
	public event EventHandler<EventArgs>? UnlockedPartsChanged
	{
		add => e_unlockedPartsChanged += value;
		remove => e_unlockedPartsChanged -= value;
	}

	protected EventHandler<EventArgs>? e_unlockedPartsChanged;

	/// <summary>
	/// The ship the local player keeps from being culled (see SimModeManager.CullLocks), or null.
	/// </summary>
	public Ship? LocalCullLock { get; set; }

	/// <summary>
	/// The key under which the ship metadata keeps things of the human player with the specified
	/// ID (such as control groups): the player index the player plays as, and the player's place
	/// among the human players sharing that index, so each keeps their own.
	/// </summary>
	public virtual MetadataPlayerKey GetMetadataPlayerKey(MessengerID playerID)
	{
		int index = Game.GetHumanPlayerIndex(playerID, true);
		int subIndex = Game.HumanPlayersByID
			.Where(p => p.Value == index)
			.Select(p => p.Key)
			.OrderBy(id => id)
			.TakeWhile(id => id != playerID)
			.Count();
		return new MetadataPlayerKey(index, subIndex);
	}

	public GameModeManager(GameRoot game, GameInit mpInit)
	{
		if (game == null)
		{
			throw new ArgumentNullException("game");
		}
		Game = game;
		Init = mpInit;
		// Holds one entry per color scheme in a seeded random order, so every peer using the same
		// RandSeed gives each player the same scheme. Without Init a fresh random seed is used and
		// the order is local to this machine.
		_colorSchemeIndexes = new List<int>(Enumerable.Range(0, GameApp.Rules.Game.PlayerColorSchemes.Length));
		// The seed comes from Init when present, so shuffling here keeps peers in step; changing
		// how or when the list is shuffled changes every player's colors.
		new FastRand(Init?.RandSeed ?? App.Rand.UInt64()).RandomizeOrder(_colorSchemeIndexes);
	}

	[GenericConstructor]
	protected GameModeManager(GenericSerialReader reader)
	{
		// The owning GameRoot must already be set as a custom object of the enclosing serial
		// operation before this constructor runs.
		Game = SerialState.CurrentOperation.GetCustomObject<GameRoot>();
		// A nested operation exposes this manager as the custom object to anything read inside it,
		// and the using block restores the outer state afterwards.
		using (SerialState serialState = SerialState.BeginOperation())
		{
			serialState.SetCustomObject(this);
			reader.ReflectiveRead(this);
		}
		// A game init on the data stack (an MPGameInit, or the LoadGameInit of a multiplayer load)
		// replaces whatever was read from the save.
		if (DataStack.TryGetValue<GameInit>(out var result))
		{
			Init = result;
		}
		// Saves without color scheme indexes get a newly shuffled list, seeded from Init when one
		// is available.
		if (_colorSchemeIndexes == null)
		{
			_colorSchemeIndexes = new List<int>(Enumerable.Range(0, GameApp.Rules.Game.PlayerColorSchemes.Length));
			new FastRand(Init?.RandSeed ?? App.Rand.UInt64()).RandomizeOrder(_colorSchemeIndexes);
		}
	}

	public virtual void Dispose()
	{
	}

	/// <summary>
	/// Builds the smallest valid map: one hex cell using the first cell style and one node at the
	/// origin, which is also the starting node.
	/// </summary>
	public virtual MapRoot InitGalaxyMap(out MapNode initNode)
	{
		MapRoot result = new MapRoot(Game, null);
		result.HexGrid.AddCell(new MapHexCell(result, HHex.Zero, result.Rules.CellStyles[0].ID, App.Rand.UInt64()));
		result.Nodes.AddNode(new MapNode(Game, Vector2.Zero, (MapObject)null, App.Rand.UInt64()));
		initNode = result.Nodes.GetNodeClosestTo(Vector2.Zero);
		return result;
	}

	public virtual SimRoot CreateSimRootForNode(MapNode mapNode)
	{
		if (mapNode == null)
		{
			throw new ArgumentNullException("mapNode");
		}
		// All random choices for a node's battle come from its SimSeed, so the same node always
		// gets the same background style and background seed.
		FastRand fastRand = new FastRand(mapNode.SimSeed);
		return new SimRoot(Game, mapNode, GetNewSimBackgroundKey(mapNode, fastRand), (SimRoot sim) => CreateSimMode(sim, mapNode), mapNode.SimSeed, true);
	}

	/// <summary>
	/// The background of a new simulation for <paramref name="mapNode"/>, drawn from
	/// <paramref name="rand"/>: one of the highest-priority styles of the node's map cell and of
	/// its planet, if any, with a seed.
	/// </summary>
	protected virtual BackgroundKey GetNewSimBackgroundKey(MapNode mapNode, Rand rand)
	{
		MapCellStyleRules cellStyleByID = Game.Map.Rules.GetCellStyleByID(mapNode.Cell.StyleID);
		// A planet attached to the node can contribute its own background styles, which compete by
		// priority with the cell style's styles.
		List<ID<BackgroundStyleRules>> list = BackgroundStylePriority.GetHighestPriorityStyles(cellStyleByID.SimBackgroundStyles, (mapNode.AttachedObject as MapPlanetObject)?.Style.SimBackgroundStyles);
		ID<BackgroundStyleRules> id = rand.SelectElement(list);
		return new BackgroundKey(id, rand.UInt64());
	}

	public virtual SimModeManager CreateSimMode(SimRoot sim, MapNode mapNode)
	{
		if (sim == null)
		{
			throw new ArgumentNullException("sim");
		}
		return new SimModeManager(sim);
	}

	public virtual void FinishInitNewGame()
	{
	}

	public virtual void OnGameStarting(bool loaded)
	{
		CreateModeSpecificGui();
	}

	public virtual int GetMPPlayerIndex(MessengerID playerID, int defaultPlayerIndex)
	{
		// A player plays as the index the mode's hooks give for the player's init.
		MPPlayerInit playerInit = Init?.MPPlayers?.Find(p => p.PlayerID == playerID);
		return playerInit != null && playerInit.IsObserver
			? GetInitObserverPlayerIndex(playerInit, defaultPlayerIndex)
			: GetInitHumanPlayerIndex(playerInit, defaultPlayerIndex);
	}

	public virtual void OnSwitchingSimulation()
	{
	}

	/// <summary>
	/// Called before the game leaves <paramref name="oldSim"/> for another simulation; by
	/// default the same as <see cref="OnSwitchingSimulation()"/>.
	/// </summary>
	public virtual void OnSwitchingSimulation(SimRoot oldSim)
	{
		OnSwitchingSimulation();
	}

	/// <summary>
	/// The player index a human player of a new multiplayer game plays as; by default the
	/// player's place in the players list.
	/// </summary>
	protected virtual int GetInitHumanPlayerIndex(MPPlayerInit playerInit, int rawIndex)
	{
		return rawIndex;
	}

	/// <summary>
	/// The player index an observer of a new multiplayer game gets; by default the player's
	/// place in the players list.
	/// </summary>
	protected virtual int GetInitObserverPlayerIndex(MPPlayerInit playerInit, int rawIndex)
	{
		return rawIndex;
	}

	public virtual void OnSwitchedSimulation()
	{
	}

	public virtual void Input()
	{
	}

	public virtual void OnInputTick(Time dt)
	{
	}

	public virtual void Update()
	{
		_playerboard?.Update();
	}

	public virtual void Draw()
	{
	}

	public virtual void GetIntegrityHash(IntegrityHash iHash)
	{
	}

	public virtual int GetSpendableMoney(int playerIndex)
	{
		return Game.GetPlayerState(playerIndex).Money;
	}

	public virtual void DrawMapNodeExtras(MapNode node, float scale, Direction rot, NodeInputState inputState)
	{
	}

	public virtual void AddCustomNodeFlyOutInfo(MapNode node, WidgetDockedChildren<Widget> parent)
	{
	}

	public virtual bool ShowNodeVisited(MapNode node)
	{
		return false;
	}

	public virtual bool AllowFreeMapNodeSwitch(MapNode node)
	{
		return false;
	}

	/// <summary>
	/// Whether the players know <paramref name="node"/>, so that courses may be plotted
	/// through it. Every node is known unless a mode hides some.
	/// </summary>
	public virtual bool IsMapNodeKnown(MapNode node)
	{
		return true;
	}

	/// <summary>
	/// Whether ships may jump straight from <paramref name="fromNode"/> to
	/// <paramref name="toNode"/>; by default along any connection.
	/// </summary>
	public virtual bool CanJumpBetween(MapNode fromNode, MapNode toNode)
	{
		return fromNode != null && toNode != null && fromNode.IsConnectedTo(toNode);
	}

	/// <summary>
	/// Whether the map marks <paramref name="node"/> as not visited yet.
	/// </summary>
	public virtual bool ShowNodeUnvisited(MapNode node)
	{
		return false;
	}

	/// <summary>
	/// Adds the mode's lines about <paramref name="node"/> to the map's text for it.
	/// </summary>
	public virtual void GetMapNodeText(MapNode node, System.Text.StringBuilder sb)
	{
	}

	/// <summary>
	/// The tool tip of <paramref name="node"/> on the map, or null for none.
	/// </summary>
	public virtual string GetMapNodeToolTip(MapNode node)
	{
		return null;
	}

	/// <summary>
	/// Runs the mode's own input on the galaxy map.
	/// </summary>
	public virtual void InputMap()
	{
	}

	/// <summary>
	/// Draws the mode's own things on the galaxy map.
	/// </summary>
	public virtual void DrawMap()
	{
	}

	/// <summary>
	/// Whether the simulation slows down by itself in hectic moments; the host decides for
	/// everyone, so only it may.
	/// </summary>
	public virtual bool AllowAutoSlow()
	{
		return Game.NetManager.IsHost;
	}

	/// <summary>
	/// Whether the player at <paramref name="playerIndex"/> is a human one.
	/// </summary>
	public virtual bool IsHumanPlayerIndex(int playerIndex)
	{
		return playerIndex == Game.LocalPlayerIndex
			|| (Game.NetManager is BaseMPManager mp && mp.Players.Any(p => p.PlayerIndex == playerIndex));
	}

	/// <summary>
	/// Whether building <paramref name="part"/> is locked for the player (or
	/// <paramref name="playerIndex"/>), with the tool tip that says why. Nothing is locked
	/// unless a mode locks it.
	/// </summary>
	public virtual bool IsPartLocked(Ships.Parts.PartRules part, bool hasExisting, bool isRepair, out ITextProvider tooltip, int? playerIndex = null)
	{
		tooltip = null;
		return false;
	}

	public virtual bool IsDoorLocked(Ships.Doors.DoorRules door, bool hasExisting, bool isRepair, out ITextProvider tooltip)
	{
		tooltip = null;
		return false;
	}

	public virtual bool IsToggleChoiceLocked(Ships.Parts.PartRules part, ID<PartToggleGuiRules> toggleID, int choice, Ship ship)
	{
		return false;
	}

	public virtual bool IsResourceLocked(Resources.ResourceRules resourceRules, int? playerIndex = null)
	{
		return false;
	}

	/// <summary>
	/// Adds the mode's details to the header of a game being saved.
	/// </summary>
	public virtual void FillSaveHeaderInfo(GameSaveHandler.SaveHeaderInfo saveHeaderInfo)
	{
	}

	/// <summary>
	/// A settings tab for the game under way, or null when the mode has none.
	/// </summary>
	public virtual Gui.SettingsConfig.SettingsTab GetCurrentGameSettingsTab()
	{
		return null;
	}

	/// <summary>
	/// Places the multiplayer chat box on the screen; by default it stays where it was made.
	/// </summary>
	protected virtual void OnPositionChatBox(GameChatBox chatBox)
	{
	}

	public virtual Color GetShipIndicatorColor(Ship ship)
	{
		if (ship.IsLocalPlayerShip)
		{
			return Settings.GetCurrentPlayerColor();
		}
		if (ship.IsEnemiesWithLocalPlayer)
		{
			return Settings.GetCurrentEnemyColor();
		}
		return Settings.GetCurrentNeutralColor();
	}

	public int GetPlayerColorSchemeIndex(int playerIndex)
	{
		// Assumes 0 <= playerIndex < number of color schemes; no wrap-around is applied here,
		// unlike the MessengerID overload.
		return _colorSchemeIndexes[playerIndex];
	}

	public int GetPlayerColorSchemeIndex(MessengerID playerID)
	{
		// FindIndex returns -1 for an unknown player, and -1 % Count stays -1 in C#, so the
		// indexer would then throw.
		int playerListIndex = Init.MPPlayers.FindIndex((MPPlayerInit p) => p.PlayerID == playerID);
		// The modulo lets players share schemes when there are more players than schemes; with 10
		// schemes, player 12 gets the scheme at slot 2.
		return _colorSchemeIndexes[playerListIndex % _colorSchemeIndexes.Count];
	}

	public Color GetPlayerScoreboardColor(MessengerID playerID)
	{
		Color roofBaseColor = Game.Rules.PlayerColorSchemes[GetPlayerColorSchemeIndex(playerID)].RoofBaseColor;
		// Value is forced to full brightness while hue and saturation are kept, so dark roof
		// colors still read clearly on the scoreboard.
		roofBaseColor.ToHSV(out var h, out var s, out var _);
		return Color.FromHSV(h, s, 1f);
	}

	public string GetPlayerName(int playerIndex)
	{
		// AI players are numbered in list order starting at 1, so the third AI among the players
		// is named with 3.
		int _CountPreviousAiPlayers()
		{
			int count = 0;
			for (int i = 0; i < playerIndex; i++)
			{
				if (Init.MPPlayers[i].IsAIPlayer)
				{
					count++;
				}
			}
			return count;
		}
		if (playerIndex >= 0 && playerIndex < Init.MPPlayers.Count)
		{
			MPPlayerInit playerInit = Init.MPPlayers[playerIndex];
			if (playerInit.IsAIPlayer)
			{
				return Strings.FormatText("Multiplayer/AINameFmt", _CountPreviousAiPlayers() + 1);
			}
			return playerInit.Name;
		}
		// Indexes outside the player list give null instead of throwing.
		return null;
	}

	/// <summary>
	/// Whitelist of input types that base modes accept from any player; anything else is rejected
	/// unless a derived mode overrides this method.
	/// </summary>
	public virtual bool AllowMPInput(MPInput mpInput, int sourcePlayer)
	{
		if (mpInput == null)
		{
			throw new ArgumentNullException("mpInput");
		}
		if (mpInput is MPClearTargetsInput || mpInput is MPEnqueueCommandsInput || mpInput is MPEnqueueTargetsInput || mpInput is MPMakeLeadShipInput || mpInput is MPMultiInput || mpInput is MPRemoveCommandInput || mpInput is MPRemoveTargetsInput || mpInput is MPReplaceCommandInput || mpInput is MPSelfDestructShipsInput || mpInput is MPSetDefaultAttackRadiusInput || mpInput is MPSetDefaultAttackRotationInput || mpInput is MPSetFlightDirectionInput || mpInput is MPSetUITogglesInput || mpInput is MPSetUIToggleMetadataInput || mpInput is MPSetWeaponBindingsInput || mpInput is MPUITriggersInput || mpInput is MPSetClockScaleInput || mpInput is MPSetPausedInput || mpInput is MPPlayerLeftInput || mpInput is MPSetShipInfoInput || mpInput is MPSetCrewSourceInput || mpInput is MPUpdateRoleInput || mpInput is MPClearDestroyedInput || mpInput is MPSetPartGroupInput || mpInput is MPUpdateResourcesInput)
		{
			return true;
		}
		// The crew's salvage orders, which the salvage tool gives.
		if (mpInput is MPSalvagePartInput || mpInput is MPCancelSalvagePartInput)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// The check the net managers make for every input; <paramref name="sourcePlayerID"/> is the
	/// machine that sent it. Unless a mode needs the sender, the player index decides.
	/// </summary>
	public virtual bool AllowMPInput(MPInput mpInput, int sourcePlayerIndex, MessengerID sourcePlayerID)
	{
		return AllowMPInput(mpInput, sourcePlayerIndex);
	}

	/// <summary>
	/// The results screen without its clean-up; prefer the form that hands it back.
	/// </summary>
	public IAppState GetMatchResultsScreen()
	{
		return GetMatchResultsScreen(out _);
	}

	/// <summary>
	/// The screen shown after a match, if the mode has one; <paramref name="disposeMatchResults"/>
	/// (may be null) frees what the screen keeps showing once it is closed.
	/// </summary>
	public virtual IAppState GetMatchResultsScreen(out Action disposeMatchResults)
	{
		disposeMatchResults = null;
		return null;
	}

	public virtual void OnPlayerLeft(int playerIndex, MessengerID playerID)
	{
	}

	public virtual void OnDebugMenus(QuickGui gui)
	{
	}

	void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
	{
		WriteTo(writer);
	}

	protected virtual void WriteTo(GenericSerialWriter writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException("writer");
		}
		writer.ReflectiveWrite(this);
	}

	protected virtual void CreateModeSpecificGui()
	{
		// Nothing is created when the net manager hides the player board, so _playerboard stays
		// null and Update skips it.
		if (!Game.NetManager.ShowPlayerBoard)
		{
			return;
		}
		_playerboard = new Scoreboard(GetPlayerboardDataProvider(), GetPlayerboardConfig());
		// Clearing all nine-slice flags removes the board's frame.
		_playerboard.NineSlice.Flags = 0;
		_playerboard.Location = new Vector2(Game.Gui.MenuBar.Left, Game.Gui.MenuBar.Bottom + 10f);
		Game.Gui.RootWidget.AddChild(_playerboard);
		// Registering the board as an indicator blocker keeps ship indicators from drawing over
		// it.
		Game.Gui.IndicatorBlockers.Add(_playerboard);
		// The chat box is placed in a callback because the board's Bottom depends on the board's
		// final layout, which is only known at a later pre-input or draw pass.
		Game.Gui.AddOneTimePreInputOrDrawCallback(delegate
		{
			if (Game.NetManager is BaseMPManager baseMPManager)
			{
				baseMPManager.ChatBox.Location = new Vector2(10f, _playerboard.Bottom + 10f);
			}
		}, int.MaxValue);
	}

	/// <summary>
	/// Adds the menu bar's new-ship menu, with an item for each of <paramref name="shipClasses"/>:
	/// choosing one makes the new-ship tool place a ship of that class where the player clicks,
	/// where the mode allows it. Like the mode's other tools, the menu is hidden while the map is
	/// shown and disabled while a ship toolbox is open.
	/// </summary>
	protected void CreateNewShipButton(IEnumerable<ShipRules> shipClasses)
	{
		var newShipCategory = new MenuCategory
		{
			TextProvider = Strings.KeyString("Hud/NewShip"),
			AutoSize = { AutoWidthMode = AutoSizeMode.Grow },
		};
		newShipCategory.Components.Add(WidgetFader.ShowWhenMapHidden(Game, true, true, new Vector2(0, -50)));
		newShipCategory.BeforeFrameInput += (a, b) =>
			newShipCategory.SelfInputActive = !Game.Gui.ShipGui.HasOpenToolbox;
		Game.Gui.MenuBar.AddChild(newShipCategory);

		foreach (ShipRules shipRules in shipClasses)
		{
			MenuItem item = newShipCategory.AddItem(shipRules.NameKey, null, null);
			item.Clicked += (a, b) =>
				Game.Gui.ActivateSelectionState(new Garvetix.Game.SelectionStates.NewShipState(Game, () => shipRules));
		}
	}

	protected virtual Scoreboard.IScoreboardDataProvider GetPlayerboardDataProvider()
	{
		return new SimplePlayerboardDataProvider(Game);
	}

	protected virtual Scoreboard.ScoreboardConfig GetPlayerboardConfig()
	{
		Scoreboard.ScoreboardConfig config = new Scoreboard.ScoreboardConfig
		{
			ShowColumnHeaders = false,
			ShowLatency = true,
			Font = WidgetRules.Instance.ShadowFont,
			HeaderFontSize = 14,
			TeamFontSize = 14,
			PlayerFontSize = 14,
			HeaderHeight = 20f,
			TeamHeight = 20f,
			PlayerHeight = 20f,
			NameWidth = 175f,
			ValueWidth = 75f,
			ValueAlignment = HAlignment.Left,
			Interactive = true,
			LocalPlayerIsHost = Game.NetManager.IsHost
		};
		// One entry per player in Init order, so the scoreboard rows line up with player indexes.
		for (int i = 0; i < Init.MPPlayers.Count; i++)
		{
			MPPlayerInit p = Init.MPPlayers[i];
			config.Players.Add(new Scoreboard.PlayerInfo
			{
				Name = GetPlayerName(i),
				PlayerID = p.PlayerID,
				MachineID = p.MachineID,
				Color = GetPlayerScoreboardColor(p.PlayerID),
				Team = p.Team,
				IsLocalPlayer = (p.PlayerID == Game.NetManager.LocalPlayerID),
				IsHost = p.IsHost,
				IsHuman = p.IsHuman,
				IsAIPlayer = p.IsAIPlayer,
				IsObserver = (p.Team == -1)
			});
		}
		return config;
	}
}
