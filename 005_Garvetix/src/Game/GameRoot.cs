using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Garvetix.Backgrounds;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Halfling;
using Halfling.Application;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Logging;
using Halfling.Network;
using Halfling.ObjectBits;
using Halfling.Performance;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Game
{
	/// <summary>
	/// An <see cref="AppStateEx"/> that serves as the root for the game state as a whole.
	/// </summary>
	internal class GameRoot : AppStateEx, IGenericSerializable, IDisposable
	{
		public const string OverrideLocalPlayerIndexKey = "OverrideLocalPlayerIndex";

		/// <summary>
		/// What <see cref="GetHumanPlayerIndex"/> returns for an ID no human player has.
		/// </summary>
		public const int NoHumanPlayerIndex = -5;

		#region Saving & Loading

		/// <summary>
		/// A byte string that is written to the beginning of a saved game file.
		/// </summary>
		private static readonly char[] SAVE_FILE_HEADER = new[] { 'C', 'O', 'S', 'M', 'O', 'S', 'A', 'V', 'E' };
		private static readonly char[] SAVE_FILE_HEADER_OLD = new[] { 'C', 'O', 'S', 'M', 'O', 'G', 'A', 'M', 'E' };


		private static readonly IntVector2 THUMBNAIL_SIZE = new IntVector2(160, 90);


		/// <summary>
		/// The number of times <see cref="BlockGameSaving"/> has been called without unblocking.
		/// </summary>
		private int _gameSaveBlocks;

		/// <summary>
		/// The number of times <see cref="BlockMapInteraction"/> has been called without unblocking.
		/// </summary>
		private int _mapInteractBlocks;

		/// <summary>
		/// The time that the game was most recently saved or loaded.
		/// </summary>
		private Time _lastSaveTime;

		private string? _lastSaveFile;

		/// <summary>
		/// Counts this game's input passes, for <see cref="UntilInput"/> (counted as a pass
		/// starts) and <see cref="UntilAfterInput"/> (counted once the pass is done).
		/// </summary>
		private readonly Halfling.Async.UntilIntTaskQueue _inputTasks = new Halfling.Async.UntilIntTaskQueue();
		private readonly Halfling.Async.UntilIntTaskQueue _afterInputTasks = new Halfling.Async.UntilIntTaskQueue();

		/// <summary>
		/// Counts this game's update passes, for <see cref="UntilUpdate"/>.
		/// </summary>
		private readonly Halfling.Async.UntilIntTaskQueue _updateTasks = new Halfling.Async.UntilIntTaskQueue();

		/// <summary>
		/// The ships carried along by the node jump under way (see <see cref="ShipsInJumpLimbo"/>).
		/// </summary>
		private readonly HashSet<Ship> _shipsInJumpLimbo = new HashSet<Ship>();

		private bool _isSavingAsync;
		#endregion

		private readonly SortedDictionary<int, PlayerState> _playerStates
			= new SortedDictionary<int, PlayerState>();

		[Editable]
		public LocalPlayerMemory LocalPlayerMemory { get; } = new LocalPlayerMemory();

		[Editable]
		public GameStats Stats { get; } = new GameStats();

		#region Events

		public event EventHandler<EventArgs>? PushingDelayed;
		public event EventHandler<EventArgs>? PoppingDelayed;
		public event EventHandler<EventArgs>? Pushing;
		public event EventHandler<EventArgs>? Popping;
		public event EventHandler<EventArgs>? ActivatingDelayed;
		public event EventHandler<EventArgs>? DeactivatingDelayed;
		public event EventHandler<EventArgs>? SwitchingSimulation;
		public event EventHandler<EventArgs>? SwitchedSimulation;
		#endregion

		#region Properties

		[Editable]
		public GameRules Rules => GameApp.Rules.Game;

		[Editable]
		public GameModeManager Mode { get; }

		[Editable]
		public NetManager NetManager
		{
			get => p_netManager;
			set
			{
				if (value == null)
					throw new ArgumentNullException(nameof(value));
				p_netManager = value;
			}
		}

		[Editable]
		public int LocalPlayerIndex { get; set; }

		[Editable]
		public PlayerState LocalPlayerState => GetPlayerState(LocalPlayerIndex);

		public int LocalPlayerMoney => LocalPlayerState.Money;

		public int LocalPlayerSpendableMoney => Mode.GetSpendableMoney(LocalPlayerIndex);

		[Editable]
		public IEnumerable<PlayerState> PlayerStates => _playerStates.Values;

		/// <summary>
		/// The human players still in the game: those of a multiplayer game who have not left,
		/// else the one local player.
		/// </summary>
		public int HumanPlayerCount => NetManager is BaseMPManager mp ? mp.Players.Count(p => !p.HasLeftGame) : 1;

		/// <summary>
		/// The player index of each human player still in the game, by messenger ID: the players
		/// of a multiplayer game who have not left, else the one local player.
		/// </summary>
		public IReadOnlyDictionary<MessengerID, int> HumanPlayersByID
		{
			get
			{
				var ret = new Dictionary<MessengerID, int>();
				if (NetManager is BaseMPManager mp)
				{
					foreach (var player in mp.Players.Where(p => !p.HasLeftGame))
						ret[player.PlayerID] = player.PlayerIndex;
				}
				else
				{
					ret[NetManager.LocalPlayerID] = LocalPlayerIndex;
				}
				return ret;
			}
		}

		/// <summary>
		/// The player index of each human player who has left the game, by messenger ID; empty in
		/// single player.
		/// </summary>
		public IReadOnlyDictionary<MessengerID, int> DisconnectedPlayersByID
			=> NetManager is BaseMPManager mp
				? mp.Players.Where(p => p.HasLeftGame).ToDictionary(p => p.PlayerID, p => p.PlayerIndex)
				: new Dictionary<MessengerID, int>();

		/// <summary>
		/// The player indexes the human players play as, each once (several players may share
		/// one index).
		/// </summary>
		public IEnumerable<int> HumanPlayersIndexes => HumanPlayersByID.Values.Distinct();

		/// <summary>
		/// The number of player indexes played by humans: players sharing an index count once,
		/// so this is how many shares a reward for the human players is split into.
		/// </summary>
		public int LogicalHumanPlayerCount => HumanPlayersIndexes.Count();

		/// <summary>
		/// The human players who have asked to make the FTL jump to the confirmed destination;
		/// the jump starts once every human player is in it (see <see cref="DoHumanPlayersFtlJump"/>).
		/// </summary>
		public HashSet<MessengerID> PlayersReadyToJump { get; } = new HashSet<MessengerID>();

		[Editable]
		public GameGui Gui { get; }

		public Halfling.Windows.Cursor Cursor
		{
			get => GetStateCursor();
			set => SetStateCursor(value);
		}

		public bool IsGameSavingBlocked => _gameSaveBlocks > 0;

		/// <summary>
		/// Random numbers for this machine's own use (delays and effects that no other peer sees);
		/// sim logic draws from <see cref="SimRoot.Rand"/> instead.
		/// </summary>
		public Halfling.Random.Rand Rand { get; } = new Halfling.Random.FastRand(Halfling.Random.CryptoRand.Instance.UInt64());

		/// <summary>
		/// The file this game was last saved to or loaded from, or null when it has neither been
		/// saved nor loaded (QuickLoad reloads it).
		/// </summary>
		public string? LastSaveFile => _lastSaveFile;

		/// <summary>
		/// Whether this game may be replaced by a loaded one; the net manager decides.
		/// </summary>
		public bool AllowLoadGame => NetManager.AllowLoadNewGame;

		/// <summary>
		/// Whether this game may be replaced by a new one; the net manager decides.
		/// </summary>
		public bool AllowNewGame => NetManager.AllowLoadNewGame;

		public bool IsMapInteractionBlocked => _mapInteractBlocks > 0;

		public GameScriptAccess ScriptAccess { get; }

		public SimRoot Sim { get; private set; } = null!;

		public MapRoot Map { get; private set; } = null!;

		public MapNode CurrentMapNode { get; private set; } = null!;

		/// <summary>
		/// The map node the players mean to jump to: Displayed is the local player's choice at
		/// once, Confirmed the one every machine agrees on (set through MPSetDestinationMapNodeInput).
		/// </summary>
		public MPValue<MapNode?> DestinationMapNode
		{
			get => p_destMapNode;
			set
			{
				if (value != p_destMapNode)
				{
					p_destMapNode = value;
					DestinationChangedTime = App.Clock.Time;
				}
			}
		}

		public Time DestinationChangedTime { get; private set; }

		public GameSimArchive SimArchive { get; }

		/// <summary>
		/// The game's events that outlive any one simulation (sim ticks, trades, discoveries, fame
		/// and reputation changes).
		/// </summary>
		public EventHub EventHub { get; } = new EventHub();

		public bool ShowMap
		{
			get => p_showMap;
			set
			{
				if (value != p_showMap)
				{
					p_showMap = value;
					// Keeps the fade continuous when the toggle flips mid-transition. The new
					// start time is set so that the remaining duration of the old fade becomes the
					// elapsed part of the new one. For example, with a 1s duration and 0.3s left,
					// the start becomes now - 0.3s, so MapDisplayFactor resumes from the same
					// visual point instead of snapping.
					Time remaining = (Time)Mathx.Max((double)(_mapTransitionStartTime + Rules.MapTransitionDuration - App.Clock.Time), 0d);
					// Starting from Time.MinValue makes remaining clamp to 0 on the first toggle,
					// so the fade begins at the current time.
					_mapTransitionStartTime = App.Clock.Time - remaining;
					if (ShowMap)
					{
						Gui.ShipGui.CloseOpenToolboxes();
						Gui.StateSelectionManager.ClearSelected();
						return;
					}
					Map.ViewController.ClearFocus(false);
				}
			}
		}

		public float MapDisplayFactor
		{
			get
			{
				// InverseLerp maps the clock into 0..1 over the transition window. The value is
				// inverted when hiding the map, so 1 always means fully on the map and 0 fully on
				// the sim.
				float t = Mathx.InverseLerp(
					(float)_mapTransitionStartTime,
					(float)(_mapTransitionStartTime + Rules.MapTransitionDuration),
					(float)App.Clock.Time);
				if (!ShowMap)
					t = 1f - t;
				return Mathx.EaseInOut(0f, 1f, t);
			}
		}

		public bool IsDoingNodeJump { get; private set; }

		/// <summary>
		/// The ships being carried to another node by <see cref="JumpToNode"/>: they are between
		/// the simulation they leave and the one they join until the jump is done.
		/// </summary>
		public IReadOnlySet<Ship> ShipsInJumpLimbo => _shipsInJumpLimbo;

		public ThreadedTaskQueue SingleThreadTaskQueue { get; private set; }

		public bool IsDisposed { get; private set; }

		public GameDebugTools? DebugTools { get; }
		#endregion

		#region Private Fields

		private int _nextGlobalCommandID = int.MinValue;
		private int _nextLocalCommandID = int.MinValue;
		private int _nextGlobalTargetID = int.MinValue;
		private int _nextLocalTargetID = int.MinValue;

		/// <summary>
		/// The time that <see cref="MapDisplayFactor"/> was last equal to 0 or 1.
		/// </summary>
		private Time _mapTransitionStartTime = Time.MinValue;

		private RenderTarget? _tempMapRenderTarget;

		/// <summary>
		/// The time the quit confirmation dialog was shown, while it is showing.
		/// </summary>
		private DateTime? _isShowingQuitDialogSince = null;
		#endregion

		#region Private Constructor

		private NetManager p_netManager = null!;
		private MPValue<MapNode?> p_destMapNode;
		private bool p_showMap;


		/// <summary>
		/// Initializes this <see cref="GameRoot"/>.
		/// </summary>
		/// <param name="netManager">The object handling network connections.
		/// </param>
		private GameRoot(NetManagerFactory netManager)
			: base(0.016666f)
		{
			if (netManager == null)
				throw new ArgumentNullException(nameof(netManager));

			// A single worker thread, so tasks queued here run one at a time in order.
			SingleThreadTaskQueue = new ThreadedTaskQueue(1, ThreadPriority.Normal);

			NetManager = netManager(this);
			SimArchive = new GameSimArchive(this);
			ScriptAccess = new GameScriptAccess(this);
			Gui = new GameGui(this);

			// Set up the debug tools if we're in developer mode
			if (GameApp.IsDeveloperMode)
				DebugTools = new GameDebugTools(this);
		}
		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new <see cref="GameRoot"/> by creating a new game.
		/// </summary>
		public GameRoot(GameModeFactory? gameMode, NetManagerFactory netManager)
			: this(netManager)
		{
			// The game mode must exist first: it builds the map, start node and sim used below.
			Mode = gameMode?.Invoke(this) ?? new GameModeManager(this, null);
			// The local player plays as the index the mode's hooks give them, by default the one
			// the mode has set so far.
			LocalPlayerIndex = Mode.GetMPPlayerIndex(NetManager.LocalPlayerID, LocalPlayerIndex);

			SwitchGalaxyMap(Mode.InitGalaxyMap(out MapNode mapNode), false);
			CurrentMapNode = mapNode;
			SwitchSimulation(Mode.CreateSimRootForNode(CurrentMapNode), false);
			if (CurrentMapNode.AttachedObject is MapPlanetObject mapPlanetObject)
			{
				Sim.Rendering.Background.AddBackgroundObject(
					new BackgroundPlanetObject(Sim.Clock, CurrentMapNode.Location, mapPlanetObject.GetBackgroundPlanetObjectInfo()));
			}

			Mode.FinishInitNewGame();

			Sim.Mode.OnSimStarting(false);
			Mode.OnGameStarting(false);
		}

		// For GenericSerializer
		[GenericConstructor]
		protected GameRoot(GenericSerialReader reader)
			: this(SerialState.CurrentOperation.GetCustomObject<NetManagerFactory>())
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));

			// The nested serial operation exposes this game to child readers. CurrentMapNode is
			// published to it below before Sim is read, so sim data that needs the node can find
			// it.
			using (SerialState serialState = SerialState.BeginOperation())
			{
				serialState.SetCustomObject(this);

				// Counters absent from the file restart at 0, not at int.MinValue as in a new
				// game.
				_nextGlobalCommandID = reader.ReadOptionalFromPath<int>("NextGlobalCommandID", 0);
				_nextLocalCommandID = reader.ReadOptionalFromPath<int>("NextLocalCommandID", 0);
				_nextGlobalTargetID = reader.ReadOptionalFromPath<int>("NextGlobalTargetID", 0);
				_nextLocalTargetID = reader.ReadOptionalFromPath<int>("NextLocalTargetID", 0);

				if (reader.HasValueAt("PlayerStates"))
					reader.ReadContentFromPath("PlayerStates", _playerStates);

				//The LocalPlayerIndex can be overridden by custom data passed down here, so check for that first
				if (SerialState.CurrentOperation.TryGetCustomObject(OverrideLocalPlayerIndexKey, out var customObject))
				{
					LocalPlayerIndex = (int)customObject;
				}
				else if (reader.HasValueAt("LocalPlayerIndex"))
				{
					LocalPlayerIndex = reader.ReadFromPath<int>("LocalPlayerIndex");
				}
				if (reader.HasValueAt("LocalPlayerMemory"))
				{
					LocalPlayerMemory.ReadFrom(reader.GetReaderAtPath("LocalPlayerMemory"));
				}
				Stats.ReadFrom(reader.GetReaderAtPath("Stats")!);
				Mode = reader.ReadFromPath<GameModeManager>("GameMode");

				if (reader.HasValueAt("Map"))
				{
					SwitchGalaxyMap(reader.ReadFromPath<MapRoot>("Map"), false);
					if (reader.HasValueAt("CurrentMapNode"))
					{
						CurrentMapNode = reader.ReadFromPath<MapNode>("CurrentMapNode");
					}
					else
					{
						// Without a stored node the game falls back to the node nearest the map
						// origin.
						CurrentMapNode = Map.Nodes.GetNodeClosestTo(Vector2.Zero);
					}

					if (reader.HasValueAt("DestinationMapNode"))
					{
						DestinationMapNode = new MPValue<MapNode?>(reader.ReadFromPath<MapNode>("DestinationMapNode"));
					}
					else
					{
						DestinationMapNode = null;
					}
				}
				else
				{
					// Saves without a map get a freshly initialised galaxy and its start node.
					SwitchGalaxyMap(Mode.InitGalaxyMap(out MapNode newNode), false);
					CurrentMapNode = newNode;
				}
				serialState.SetCustomObject<MapNode>(CurrentMapNode);

				SwitchSimulation(reader.ReadFromPath<SimRoot>("Sim"), false);

				if (reader.HasValueAt("SimArchive"))
				{
					SimArchive.ReadFrom(reader.GetReaderAtPath("SimArchive")!);
				}
			}

			// Planet backgrounds are not part of the saved sim. They are re-added on every load,
			// as on new game and node jump.
			if (CurrentMapNode.AttachedObject is MapPlanetObject mapPlanetObject)
			{
				Sim.Rendering.Background.AddBackgroundObject(
					new BackgroundPlanetObject(Sim.Clock, CurrentMapNode.Location, mapPlanetObject.GetBackgroundPlanetObjectInfo()));
			}

			Sim.Mode.OnSimStarting(true);
			Mode.OnGameStarting(true);
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Disposes this object and releases all of its resources.
		/// </summary>
		public void Dispose()
		{
			IsDisposed = true;
			Sim.Dispose();
			Map.Dispose();
			Mode.Dispose();
			Gui.Dispose();
			SingleThreadTaskQueue.Dispose(true);
			SingleThreadTaskQueue = null!;
		}

		/// <summary>
		/// Adds values to the specified integrity hash.
		/// </summary>
		/// <param name="iHash">The hash to add to.</param>
		public void GetIntegrityHash(IntegrityHash iHash)
		{
			NetManager.LastIntegrityHash.GetIntegrityHash(iHash);
			Sim.GetIntegrityHash(iHash);
			Mode.GetIntegrityHash(iHash);
			// The count goes in first and only players with a team other than -1 are hashed.
			// Adding or dropping teamless entries, for example ones created lazily by
			// GetPlayerState, therefore never changes the hash. All machines must agree on which
			// entries count.
			_playerStates.Count(ps => ps.Value.Team != -1).GetIntegrityHash(iHash);
			foreach (var (id, ps) in _playerStates)
			{
				if (ps.Team != -1)
				{
					id.GetIntegrityHash(iHash);
					ps.GetIntegrityHash(iHash);
				}
			}
			// Only the global counters are hashed, because local counters advance at different
			// times on each machine.
			_nextGlobalCommandID.GetIntegrityHash(iHash);
			_nextGlobalTargetID.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// Sets the main thread.
		/// This is done when switching simulations.
		/// </summary>
		public void SetMainThread(Thread thread)
		{
			if (thread == null)
				throw new ArgumentNullException(nameof(thread));

			Sim.SceneThread = thread;
			Sim.PhysicsWorld.PhysicsThread = thread;
			Map.SceneThread = thread;
		}

		/// <summary>
		/// Switches the simulation.
		/// </summary>
		/// <param name="newSim">The new simulation.</param>
		/// <param name="disposeCurrent">Whether or not the previous simulation should be disposed.</param>
		public void SwitchSimulation(SimRoot newSim, bool disposeCurrent)
		{
			if (newSim == null)
				throw new ArgumentNullException(nameof(newSim));
			// Sims and maps hold a back-reference to their game. One built for another game is
			// rejected.
			if (newSim.Game != this)
				throw new ArgumentException("The specified SimRoot was not created for this GameRoot.", nameof(newSim));

			#region Set Thread
			newSim.SceneThread = System.Threading.Thread.CurrentThread;
			newSim.PhysicsWorld.PhysicsThread = System.Threading.Thread.CurrentThread;
			#endregion

			// SwitchingSimulation still fires on the first switch, while Sim is null. The Mode
			// hooks run only when a previous sim exists.
			SwitchingSimulation?.Invoke(this, EventArgs.Empty);

			if (Sim != null)
			{
				Mode.OnSwitchingSimulation(Sim);

				// The new sim inherits the old sim's time, so the clock continues across the
				// switch.
				newSim.CopyTimeFrom(Sim);
				//Mute the previous simulation's audio
				Sim.DefaultAudioGroup.Volume = 0;

				Sim.AfterFixedUpdate -= OnSimAfterFixedUpdate;
				if (disposeCurrent)
					Sim.Dispose();
			}
			Sim = newSim;
			// The game is at the new sim's node from here: the switching handlers saw the node
			// left, the switched handlers (an objective's arrival, say) see the node reached.
			if (newSim.MapNode != null)
				CurrentMapNode = newSim.MapNode;
			// Every tick of the current sim is passed on as the game's EventHub.Tick.
			Sim.AfterFixedUpdate += OnSimAfterFixedUpdate;

			// OnSwitchedSimulation runs even on the first switch, with no previous sim.
			Mode.OnSwitchedSimulation();

			SwitchedSimulation?.Invoke(this, EventArgs.Empty);
		}

		private void OnSimAfterFixedUpdate(object? sender, Halfling.Scene2D.FixedUpdateEventArgs e)
		{
			EventHub.OnTick(Sim);
		}

		/// <summary>
		/// Switches the galaxy map.
		/// </summary>
		/// <param name="newMap">The new galaxy map.</param>
		/// <param name="disposeCurrent">Whether or not the previous galaxy map should be disposed.</param>
		public void SwitchGalaxyMap(MapRoot newMap, bool disposeCurrent)
		{
			if (newMap == null)
				throw new ArgumentNullException(nameof(newMap));
			if (newMap.Game != this)
				throw new ArgumentException("The specified galaxy map was not created for this GameRoot.", nameof(newMap));

			// Map is null only during construction, so the first call disposes nothing.
			if (Map != null)
			{
				if (disposeCurrent)
					Map.Dispose();
			}
			Map = newMap;
		}

		/// <summary>
		/// Executes an FTL jump for the local player.
		/// If saving is blocked or the player cannot afford the FTL cost, this does nothing.
		/// </summary>
		public async void DoLocalPlayerFtlJump()
		{
			if (DestinationMapNode.Confirmed == null)
				throw new InvalidOperationException("Cannot do warp when no destination is set.");

			if (IsDoingNodeJump)
				throw new InvalidOperationException("Already doing an FTL jump.");

			int fuelCost = Sim.GetTotalFtlJumpFuelCost(
				DestinationMapNode.Confirmed, true, false, null);

			// A jump the player cannot afford, or one attempted while saving is blocked, is
			// silently ignored. Only a missing destination or a jump already in progress throws.
			if (fuelCost <= LocalPlayerState.FtlFuel && !IsGameSavingBlocked)
			{
				Logger.Log("Starting local player FTL jump...");

				if (Settings.FtlAutoSave)
				{
					// The flag is set only around the auto-save. Update uses it together with the
					// save-block count to keep the sim running while the map is shown.
					IsDoingNodeJump = true;
					if (Mode.AllowSaveGame)
						await AutoSave();
					IsDoingNodeJump = false;
				}

				// Fuel is deducted before the switch and is not refunded if JumpToNode throws.
				LocalPlayerState.AddFuel(-fuelCost);

				// The list is copied before the await because the ship collection changes once the
				// sim is switched.
				var shipsToJump = new List<Ship>(Sim.Ships.LocalPlayerSignificantShips.Where(s => s.Ftl.IsReadyToJump));

				await JumpToNode(DestinationMapNode.Confirmed, shipsToJump);
				DestinationMapNode = null;
				Stats.NumFtlJumps++;
			}
		}

		/// <summary>
		/// Makes the FTL jump of all human players to the confirmed destination, once every human
		/// player is ready (<see cref="PlayersReadyToJump"/>): the ready human player ships go
		/// along, and the readiness is cleared. Runs on every machine from the same input.
		/// </summary>
		public async void DoHumanPlayersFtlJump()
		{
			MapNode? destination = DestinationMapNode.Confirmed;
			if (destination == null)
				throw new InvalidOperationException("Cannot do warp when no destination is set.");

			if (IsDoingNodeJump)
				throw new InvalidOperationException("Already doing an FTL jump.");

			PlayersReadyToJump.Clear();
			Logger.Log("Starting human players FTL jump...");

			// The list is copied before the await because the ship collection changes once the
			// sim is switched.
			var shipsToJump = new List<Ship>(Sim.Ships.HumanPlayerSignificantShips.Where(s => s.Ftl.IsReadyToJump));

			await JumpToNode(destination, shipsToJump);
			DestinationMapNode = null;
			Stats.NumFtlJumps++;
		}

		/// <summary>
		/// Does a regular FTL jump, blocking game saving until completing.
		/// </summary>
		/// <param name="node">The map node to jump to.</param>
		/// <param name="shipsToJump">The ships that jump along to the node.</param>
		public async Task JumpToNode(MapNode node, List<Ship>? shipsToJump = default)
		{
			if (node == null)
				throw new ArgumentNullException(nameof(node));

			// Both blocks stay held across the awaited switch and are released when the method
			// exits, including on exceptions.
			using var gameSavingBlocker = BlockGameSaving();
			using var mapInteractBlocker = BlockMapInteraction();

			// Switch simulation
			if (shipsToJump != null)
				_shipsInJumpLimbo.UnionWith(shipsToJump);
			try
			{
				await SwitchToNodeSimulation(shipsToJump);
				CurrentMapNode = node;
				if (node.Name != null)
					Gui.ShowAreaName(node.Name);
				// The view goes to the node's sim (a jump to the current node closes the map).
				ShowMap = false;
			}
			finally
			{
				_shipsInJumpLimbo.Clear();
			}

			async Task SwitchToNodeSimulation(List<Ship>? shipsToJumpIn)
			{
				// A jump to the node already occupied skips the switch entirely. No archive is
				// saved and the ships are left where they are.
				if (node == CurrentMapNode)
					return;

				// The jumping ships leave the old sim first, so it is archived without them and
				// they can join the new one.
				if (shipsToJumpIn != null)
					foreach (Ship s in shipsToJumpIn)
					{
						s.OnBeforeFtlJump();
						Sim.Ships.Remove(s, false, false);
					}

				SimRoot? newSim = null;
				bool loaded = false;
				await Task.Run(() =>
				{
					// The current sim is archived before the node changes, keyed by
					// CurrentMapNode. The field is only reassigned by the switch below.
					SimArchive.SaveSim(CurrentMapNode, Sim);
					loaded = SimArchive.ContainsSim(node);
					if (loaded)
					{
						newSim = SimArchive.LoadSim(node, true);
					}
					else
					{
						newSim = Mode.CreateSimRootForNode(node);
					}

					if (node.AttachedObject is MapPlanetObject mapPlanetObject)
					{
						newSim.Rendering.Background.AddBackgroundObject(
							new BackgroundPlanetObject(
								newSim.Clock,
								node.Location,
								mapPlanetObject.GetBackgroundPlanetObjectInfo()));
					}

					if (shipsToJumpIn != null)
					{
						Vector2 jumpInLocation = newSim.Mode.GetFtlJumpInLocation();
						var shipCenters = new Dictionary<Ship, Vector2>();
						foreach (Ship s in shipsToJumpIn)
						{
							// All ships start at the same jump-in point. SeparateCircles then
							// pushes them apart, and the write-back callback only ever updates
							// jumping ships.
							shipCenters[s] = jumpInLocation;
						}
						// Run an algorithm to make the ships not overlap each other (and existing ships in the destination simulation)
						Algorithms.SeparateCircles(
							newSim.Rand,
							shipsToJumpIn.Count,
							newSim.Ships.Count,
							i =>
							{
								// Indices at or past the jumping-ship count refer to ships already
								// in the destination sim. They are shifted back to a 0-based index
								// into newSim.Ships. shipCenters has one entry per jumping ship,
								// so subtracting its count matches subtracting
								// shipsToJumpIn.Count, unless the list holds the same ship twice.
								if (i >= shipsToJumpIn.Count)
								{
									i -= shipCenters.Count;
									return new Circle(
										newSim!.Ships[i].WorldCenter,
										newSim.Ships[i].Parts.BoundingRadius * GameApp.Rules.Commands.FtlJump.DestinationSeparationRadiusFactor);
								}
								return new Circle(
									shipCenters[shipsToJumpIn[i]],
									shipsToJumpIn[i].Parts.BoundingRadius * GameApp.Rules.Commands.FtlJump.DestinationSeparationRadiusFactor);
							},
							(i, c) => { shipCenters[shipsToJumpIn[i]] = c; });

						using (SerialState.BeginOperation())
						{
							foreach (Ship? s in shipsToJumpIn)
							{
								s.WorldCenter = shipCenters[s];
								s.Renderer.FtlEffect = 1f;
								s.Physics.PhysicsWrapper.LinearVelocity = Vector2.Zero;
								s.Physics.PhysicsWrapper.AngularVelocity = (Angle)0f;
								s.Thrusters.ZeroActivationLevels();
								newSim!.Ships.Add(s, true, true);
							}
						}
					}
				});

				// Runs back on the calling thread after the await, so SwitchSimulation claims that
				// thread as the new sim's scene and physics thread. The old sim is disposed here.
				SwitchSimulation(newSim!, true);
				Sim.Mode.OnSimStarting(loaded);
				if (shipsToJumpIn != null)
					foreach (Ship s in shipsToJumpIn)
						s.OnAfterFtlJump();
			}
		}

		/// <summary>
		/// Gets the now-playing player state for the specified player index.
		/// </summary>
		/// <param name="playerIndex">The index of the player.</param>
		public PlayerState GetPlayerState(int playerIndex)
		{
			if (!_playerStates.TryGetValue(playerIndex, out var playerState))
				_playerStates.Add(playerIndex, playerState = new PlayerState(playerIndex));
			return playerState;
		}

		/// <summary>
		/// Gets the player state for the specified player index; with <paramref name="createIfNone"/>
		/// false, null when that index has none yet.
		/// </summary>
		public PlayerState? GetPlayerState(int playerIndex, bool createIfNone)
		{
			if (createIfNone)
				return GetPlayerState(playerIndex);
			return _playerStates.TryGetValue(playerIndex, out var playerState) ? playerState : null;
		}

		/// <summary>
		/// Gets the player state of the human player with the specified messenger ID, or null when
		/// no human player in the game has that ID.
		/// </summary>
		public PlayerState? GetPlayerState(MessengerID playerID, bool createIfNone)
		{
			if (!HumanPlayersByID.TryGetValue(playerID, out int playerIndex))
				return null;
			return GetPlayerState(playerIndex, createIfNone);
		}

		/// <summary>
		/// Gets the player index of the human player with the specified messenger ID, or
		/// <see cref="NoHumanPlayerIndex"/> when no human player in the game has that ID.
		/// </summary>
		/// <param name="deterministic">The callers' statement that the answer must be the same on
		/// every machine; the human players are the same on every machine, so the answer always
		/// is.</param>
		public int GetHumanPlayerIndex(MessengerID playerID, bool deterministic = false)
		{
			return HumanPlayersByID.TryGetValue(playerID, out int playerIndex) ? playerIndex : NoHumanPlayerIndex;
		}

		/// <summary>
		/// Makes the human player with the specified messenger ID play as <paramref name="playerIndex"/>;
		/// for the local player this is also the new <see cref="LocalPlayerIndex"/>.
		/// </summary>
		public void SetHumanPlayerIndex(MessengerID playerID, int playerIndex)
		{
			if (NetManager is BaseMPManager mp)
			{
				MPPlayer? player = mp.Players.FirstOrDefault(p => p.PlayerID == playerID);
				if (player == null)
					throw new ArgumentException("No player in the game has the specified ID.", nameof(playerID));
				player.PlayerIndex = playerIndex;
			}
			else if (playerID != NetManager.LocalPlayerID)
			{
				throw new ArgumentException("No player in the game has the specified ID.", nameof(playerID));
			}

			if (playerID == NetManager.LocalPlayerID)
				LocalPlayerIndex = playerIndex;
		}

		/// <summary>
		/// Adds the player state of each player index played by humans
		/// (<see cref="HumanPlayersIndexes"/>) to <paramref name="playerStates"/>.
		/// </summary>
		/// <param name="deterministic">See <see cref="GetHumanPlayerIndex"/>.</param>
		public void GetHumanPlayerStates(ICollection<PlayerState> playerStates, bool deterministic = false)
		{
			if (playerStates == null)
				throw new ArgumentNullException(nameof(playerStates));
			foreach (int playerIndex in HumanPlayersIndexes)
				playerStates.Add(GetPlayerState(playerIndex));
		}

		/// <summary>
		/// Opens the new game dialog over this game; this game is popped (and disposed) only once a
		/// new game is started from it.
		/// </summary>
		public void PromptNewGame()
		{
			var dialog = new Garvetix.Gui.NewGameDialog();
			dialog.StartingNewGame += (_, _) => App.Director.PopStatesUntil(this, true);
			App.Director.PushState(dialog);
		}

		/// <summary>
		/// Saves the game to the specified file.
		/// </summary>
		/// <param name="filepath">The path of the file to save the game to.</param>
		public void SaveAs(string filepath)
		{
			if (filepath == null)
				throw new ArgumentNullException(nameof(filepath));
			// The checks are repeated here because TrySaveAsAsync calls this on a worker thread,
			// where the block state may have changed since it checked.
			if (IsGameSavingBlocked)
				throw new InvalidOperationException("Game saving is currently blocked.");
			if (!Mode.AllowSaveGame)
				throw new InvalidOperationException("Game mode does not allow the game to be saved.");

			// Marking the time before writing restarts the auto-save interval even if the write
			// then fails.
			_lastSaveTime = App.Clock.Time;

			// Create the directory if it doesn't exist
			string? dirPath = Path.GetDirectoryName(filepath);
			if (dirPath != null)
				Directory.CreateDirectory(dirPath);
			using (FileStream fileStream = File.Create(filepath))
				SaveTo(fileStream, out _);
			Logger.Log("Saved game as \"" + Path.GetFileNameWithoutExtension(filepath) + "\".");
			_lastSaveFile = filepath;
		}

		/// <summary>
		/// Asynchronously saves the game to the specified path, blocking the async task until all of the files have been written.
		/// </summary>
		/// <param name="filepath">The path of the file to save the game to.</param>
		/// <param name="showSavingDialog">Whether or not to show a dialog that says "Saving..." while the game is saving.</param>
		/// <param name="showErrorDialog">Whether or not to show a dialog if there's an exception.</param>
		/// <returns>A task that will eventually resurrect back on the main thread to say whether or not the game was saved.</returns>
		public async Task<bool> TrySaveAsAsync(string filepath, bool showSavingDialog, bool showErrorDialog, string savingStringKey = "LoadSaveGame/Saving")
		{
			if (filepath == null)
				throw new ArgumentNullException(nameof(filepath));
			if (IsGameSavingBlocked)
				throw new InvalidOperationException("Game saving is currently blocked.");
			if (!Mode.AllowSaveGame)
				throw new InvalidOperationException("Game mode does not allow the game to be saved.");

			// While this is set, AlwaysUpdate returns false, so the state stops updating in the
			// background during the save.
			_isSavingAsync = true;
			ZeroButtonDialog? zbd = null;
			Task? zbdTask = null;
			if (showSavingDialog)
			{
				// Push saving dialog
				zbd = new ZeroButtonDialog(Strings.GetText(savingStringKey));
				zbdTask = App.Director.PushState(zbd, PopTaskMode.PoppedDelayed);
				// The short delay lets the saving dialog appear before the heavy work begins.
				await App.Clock.UntilElapsed((Time)0.3f);
			}

			// Compute the save state on another thread
			string? error = null;
			bool ret = false;
			try
			{
				await Task.Run(() => SaveAs(filepath));
				ret = true;
			}
			catch (Exception e)
			{
				Logger.Log(e.ToString());
				Metrics.OnException(e);

				if (showErrorDialog)
				{
					if (e is UnauthorizedAccessException)
					{
						error = Strings.FormatText("Misc/SaveGameUnauthorizedAccess", StringTools.EscapeForXml(filepath), StringTools.EscapeForXml(e.Message));
					}
					else
					{
						error = Strings.FormatText("Misc/SaveGameError", StringTools.EscapeForXml(filepath), StringTools.EscapeForXml(e.Message));
					}
				}
			}

			// Pop saving dialog
			if (zbd != null && App.Director.PeekState() == zbd)
			{
				App.Director.PopState(zbd);
#pragma warning disable CS8602 // Dereference of a possibly null reference.
				await zbdTask;
#pragma warning restore CS8602 // Dereference of a possibly null reference.
			}
			_isSavingAsync = false;

			// Show error dialog
			if (error != null)
				await OneButtonDialog.Show(error);

			return ret;
		}

		/// <summary>
		/// Saves the game to the specified stream.
		/// </summary>
		/// <param name="stream">The stream to save the game to.</param>
		/// <param name="toNode">Returns the <see cref="OBNode"/> the object tree was saved to.</param>
		/// <param name="force">Whether to save the game even if saving is currently blocked.</param>
		public void SaveTo(Stream stream, out OBNode toNode, bool force = false)
		{
			if (stream == null)
				throw new ArgumentNullException(nameof(stream));
			if (IsGameSavingBlocked && !force)
				throw new InvalidOperationException("Game saving is currently blocked.");

			// Save the header
			stream.WriteHeader(SAVE_FILE_HEADER);

			// Save the game mode, a thumbnail screenshot and the details the mode adds (a career's
			// credits, fame and tier) in an OBND section; GetHeaderInfo reads it back without
			// inflating the game.
			OBNode userProperties = new OBNode();
			// Game modes must carry SerialDerivedTypeAttribute, otherwise this throws.
			var headerInfo = new GameSaveHandler.SaveHeaderInfo()
			{
				Mode = Mode.GetType().GetCustomAttribute<Halfling.Serialization.SerialDerivedTypeAttribute>()!.TypeName,
			};

			using (TextureData screenShot = CaptureScreenShot(THUMBNAIL_SIZE))
			using (MemoryStream byteStream = new MemoryStream())
			{
				screenShot.SaveTo(byteStream, ImageFileFormat.Png);
				headerInfo.ThumbnailData = byteStream.ToArray();
			}
			Mode.FillSaveHeaderInfo(headerInfo);
			App.ObjectsBitsSerializer.Write(userProperties, headerInfo);
			userProperties.WriteTo(stream);

			// Serialize the game to an OBNode tree
			toNode = new OBNode();
			SaveTo(toNode);

			// Save the object tree to a GZip compressed stream
			using (GZipStream zipStream = new GZipStream(stream, CompressionMode.Compress, true))
			using (BinaryWriter writer = new BinaryWriter(zipStream))
				toNode.WriteTo(writer);
		}

		/// <summary>
		/// Saves the game to the specified object parameter file tree.
		/// </summary>
		/// <param name="toNode">Returns the <see cref="OBNode"/> the object tree was saved to.</param>
		public void SaveTo(OBNode toNode)
		{
			if (toNode == null)
				throw new ArgumentNullException(nameof(toNode));

			App.ObjectsBitsSerializer.Write(toNode.GetOrMakeChild("Version"), 5);
			App.ObjectsBitsSerializer.Write(toNode, this);
		}

		/// <summary>
		/// Saves this <see cref="GameRoot"/> to the specified generic serialization stream.
		/// </summary>
		/// <param name="writer">Where to write to.</param>
		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? pt, MemberInfo? member)
		{
			writer.WriteToPath("NextGlobalCommandID", _nextGlobalCommandID);
			writer.WriteToPath("NextLocalCommandID", _nextLocalCommandID);
			writer.WriteToPath("NextGlobalTargetID", _nextGlobalTargetID);
			writer.WriteToPath("NextLocalTargetID", _nextLocalTargetID);
			writer.WriteToPath("PlayerStates", _playerStates);
			writer.WriteToPath("LocalPlayerIndex", LocalPlayerIndex);
			LocalPlayerMemory.WriteTo(writer.GetWriterAtPath("LocalPlayerMemory")!);
			Stats.WriteTo(writer.GetWriterAtPath("Stats")!);

			writer.WriteToPath("GameMode", Mode, typeof(GameModeManager));

			writer.WriteToPath("Sim", Sim, typeof(SimRoot));
			writer.WriteToPath("Map", Map, typeof(MapRoot));
			writer.WriteToPath("CurrentMapNode", CurrentMapNode);
			writer.WriteToPath("DestinationMapNode", DestinationMapNode.Confirmed, typeof(MapNode));
			SimArchive.WriteTo(writer.GetWriterAtPath("SimArchive")!);
		}

		/// <summary>
		/// A method which can be called to request the player to save to a file.
		/// A file name is prompted from the player through an ingame save menu.
		/// </summary>
		public async void PromptToSave()
		{
			string? filename = await LoadSaveGameDialog.Show(LoadSaveGameDialogMode.Save);
			if (filename == null)
				return;
			// Waits until saving is unblocked, checking once per input pass, so saving from the
			// prompt never throws on a block.
			while (IsGameSavingBlocked)
				await UntilAfterInput(1);
			await TrySaveAsAsync(filename, true, true);
			App.Clock.ResetThisFrameElapsedTime();
		}

		/// <summary>
		/// A method which can be called to request the player to load from a file.
		/// A file name is prompted from the player through an ingame load menu.
		/// </summary>
		public async void PromptToLoad()
		{
			string? filename = await LoadSaveGameDialog.Show(LoadSaveGameDialogMode.Load);
			if (filename != null)
			{
				GameRoot? newGame = await TryLoadAsync(filename, game => new SPManager(game), true, true, true);
				if (newGame != null)
				{
					newGame._lastSaveFile = filename;
					// The new game replaces this one. Popping disposes this game in PoppedDelayed.
					App.Director.PopStatesUntil(this, true);
					App.Director.PushState(newGame);
				}
				App.Clock.ResetThisFrameElapsedTime();
			}
		}

		/// <summary>
		/// Blocks game saving until the returned object is disposed or <see cref="UnblockGameSaving"/> is called.
		/// </summary>
		/// <returns></returns>
		public GameSavingUnblocker BlockGameSaving()
		{
			// Saving can be blocked from worker threads, so the increments are interlocked.
			Interlocked.Increment(ref _gameSaveBlocks);
			return new GameSavingUnblocker(this);
		}

		/// <summary>
		/// Blocks game saving for as long as the work that holds the returned unblocker runs; the
		/// unblocker lifts the block when disposed. Same as <see cref="BlockGameSaving"/>.
		/// </summary>
		public GameSavingUnblocker GetSavingUnblocker() => BlockGameSaving();

		/// <summary>
		/// Unblocks game saving and previous call to <see cref="BlockGameSaving"/>.
		/// </summary>
		public void UnblockGameSaving()
		{
			// The zero check and the decrement are two separate steps, so concurrent unblocks can
			// race past the check.
			if (_gameSaveBlocks == 0)
				throw new InvalidOperationException("Too many calls to " + nameof(UnblockGameSaving) + ".");
			Interlocked.Decrement(ref _gameSaveBlocks);
		}

		/// <summary>
		/// Blocks map interaction until the returned object is disposed or <see cref="UnblockMapInteraction"/> is called.
		/// </summary>
		/// <returns></returns>
		public MapInteractionUnblocker BlockMapInteraction()
		{
			// The map controls are switched off only on the first block and back on only when the
			// last block is released. Nested blocks share one disable.
			if (_mapInteractBlocks == 0)
			{
				Gui.GlobalGui.ToggleMapButton.SelfInputActive = false;
				Map.ViewController.SelfActive = false;
			}
			_mapInteractBlocks++;
			return new MapInteractionUnblocker(this);
		}

		/// <summary>
		/// Unblocks map interaction and previous call to <see cref="BlockMapInteraction"/>.
		/// </summary>
		public void UnblockMapInteraction()
		{
			if (_mapInteractBlocks == 0)
				throw new InvalidOperationException("Too many calls to " + nameof(UnblockMapInteraction) + ".");
			_mapInteractBlocks--;
			if (_mapInteractBlocks == 0)
			{
				Gui.GlobalGui.ToggleMapButton.SelfInputActive = true;
				Map.ViewController.SelfActive = true;
			}
		}

		/// <summary>
		/// Does an auto-save to a timestamped file,
		/// deleting the oldest auto-saves if too many exist.
		/// </summary>
		public async Task AutoSave()
		{
			string baseName = $"Auto-Save {DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
			// The timestamp has one-second resolution, so two auto-saves in the same second
			// overwrite the same file.
			string filepath = Paths.AutoSavesFolder / $"{baseName}.savedgame";

			// Pruning runs even when the save failed, because the result is not checked.
			await TrySaveAsAsync(filepath, true, true, savingStringKey: "LoadSaveGame/AutoSaving");

			// Delete the oldest save(s)
			try
			{
				// At least one file is always kept, even if the setting is 0 or negative.
				GameApp.RemoveOldFiles(Paths.AutoSavesFolder, ".savedgame", Mathx.Max(Settings.AutoSavesToKeep, 1));
			}
			catch (Exception e)
			{
				Logger.Log("Attempted to save to: " + filepath);
				Metrics.OnException(e);
			}

			App.Clock.ResetThisFrameElapsedTime();
		}

		/// <summary>
		/// Does a quick-save to a timestamped file,
		/// deleting the oldest quick-saves if too many exist.
		/// </summary>
		public async void QuickSave()
		{
			string baseName = $"Quick-Save {DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
			string filepath = Paths.QuickSavesFolder / $"{baseName}.savedgame";

			await TrySaveAsAsync(filepath, true, true, savingStringKey: "LoadSaveGame/QuickSaving");

			// Delete the oldest save(s)
			try
			{
				GameApp.RemoveOldFiles(Paths.QuickSavesFolder, ".savedgame", Mathx.Max(Settings.QuickSavesToKeep, 1));
			}
			catch (Exception e)
			{
				Logger.Log("Attempted to save to: " + filepath);
				Metrics.OnException(e);
			}

			App.Clock.ResetThisFrameElapsedTime();
		}
		/// <summary>
		/// Replaces this game in the stack with one loaded from the most recently saved or loaded file.
		/// </summary>
		public async void QuickLoad()
		{
			// There is nothing to load until a save or load has set the path.
			if (string.IsNullOrEmpty(_lastSaveFile))
				return;

			GameRoot? newGame = await TryLoadAsync(_lastSaveFile, game => new SPManager(game), true, true, true);
			if (newGame != null)
			{
				App.Director.PopStatesUntil(this, true);
				App.Director.PushState(newGame);
				App.Clock.ResetThisFrameElapsedTime();
			}
		}

		/// <summary>
		/// Takes over the local ID counters and simulation state from a game that was resynced.
		/// </summary>
		public void OnResyncedFrom(GameRoot fromGame)
		{
			if (fromGame == null)
				throw new ArgumentNullException(nameof(fromGame));

			// Only the local counters are taken over. The global ones come from the resynced state
			// itself.
			_nextLocalCommandID = fromGame._nextLocalCommandID;
			_nextLocalTargetID = fromGame._nextLocalTargetID;
			Sim.OnResyncedFrom(fromGame.Sim);
		}
		/// <summary>
		/// Allocates a global command ID.
		/// It's EXTREMELY important that all machines in the network session agree on when this is called and in which order.
		/// </summary>
		/// <param name="assertOnSceneThread">Set this to <c>false</c> to disable that assert on scene thread.</param>
		/// <returns>A global command ID.</returns>
		public CommandID AllocGlobalCommandID(bool assertOnSceneThread = true)
		{
			// The counters start at int.MinValue and wrap silently on overflow because this is an
			// unchecked increment. assertOnSceneThread is never read.
			return new CommandID(null, _nextGlobalCommandID++);
		}
		/// <summary>
		/// Allocates a local command ID for an input that wasn't scheduled.
		/// Only local players call this, and they can do it any time they like.
		/// </summary>
		/// <returns>A local command ID.</returns>
		public CommandID AllocLocalCommandID()
		{
			return new CommandID(NetManager.LocalPlayerID, _nextLocalCommandID++);
		}

		/// <summary>
		/// Allocates a global targetable ID.
		/// It's EXTREMELY important that all machines in the network session agree on when this is called and in which order.
		/// </summary>
		/// <returns>A global targetable ID.</returns>
		public CommandID AllocGlobalTargetID()
		{
			return new CommandID(null, _nextGlobalTargetID++);
		}

		/// <summary>
		/// Allocates a local targetable ID for an input or waypoint that wasn't scheduled.
		/// Only local players call this, and they can do it any time they like.
		/// </summary>
		/// <returns>A local targetable ID.</returns>
		public CommandID AllocLocalTargetID()
		{
			return new CommandID(NetManager.LocalPlayerID, _nextLocalTargetID++);
		}
		#endregion

		#region Graphics Methods

		protected override string GetDebugText(Func<string> getParentDebugText)
		{
			using (TempStringBuilder.Alloc(out var s))
			{
				s.AppendLine("Tick: " + Sim.Tick);
				s.Append(NetManager.GetDebugText());
				return s.ToString();
			}
		}

		/// <summary>
		/// Captures the game's view and shrinks it to fit inside <paramref name="maxSize"/>, keeping
		/// its aspect ratio: a view wider than <paramref name="maxSizeAspectRatio"/> is fitted to the
		/// width, any other to the height.
		/// </summary>
		public TextureData CaptureScreenShot(IntVector2 maxSize, float maxSizeAspectRatio)
		{
			TextureData ret = CaptureScreenShot();
			float screenshotAspectRatio = (float)ret.PixelSize.X / ret.PixelSize.Y;
			IntVector2 newSize = screenshotAspectRatio >= maxSizeAspectRatio
				? new IntVector2(maxSize.X, (int)(maxSize.X / screenshotAspectRatio))
				: new IntVector2((int)(maxSize.Y * screenshotAspectRatio), maxSize.Y);
			ret.Resize(newSize, ResizeMode.BoxFilter);
			return ret;
		}

		public TextureData CaptureScreenShot(IntVector2? maxSize = null)
		{
			TextureData? ret = null;
			App.Director.ExecuteOnMainThread(() =>
			{
				using (App.Graphics.BeginDraw())
				using (App.Graphics.PushViewport())
				using (RenderTarget target = App.Graphics.CreateFullViewportRenderTarget())
				using (App.Graphics.PushRenderTarget(target))
				{
					Draw(null);
					ret = target.ToData();
				}
			});

			// Busy-waits until the main thread has run the capture. If this is called on the main
			// thread, it depends on ExecuteOnMainThread running the action inline, otherwise it
			// would never finish.
			while (ret == null)
				Thread.Sleep(0);

			if (maxSize != null)
			{
				float screenshotAspectRatio = (float)ret.PixelSize.X / ret.PixelSize.Y;
				// The aspect comparison uses THUMBNAIL_SIZE rather than maxSize. With a 1920x1080
				// screenshot (1.78) and a 160x90 limit (1.78), the width-bound branch gives
				// 160x90.
				float maxSizeAspectRatio = (float)THUMBNAIL_SIZE.X / THUMBNAIL_SIZE.Y;
				IntVector2 newSize;
				if (screenshotAspectRatio >= maxSizeAspectRatio)
				{
					newSize = new IntVector2(maxSize.Value.X, (int)(maxSize.Value.X / screenshotAspectRatio));
				}
				else
				{
					newSize = new IntVector2((int)(maxSize.Value.Y * screenshotAspectRatio), maxSize.Value.Y);
				}

				// The resize only fits the image inside maxSize while keeping its aspect ratio, so
				// one side may be smaller than the limit.
				ret.Resize(newSize, ResizeMode.BoxFilter);
			}

			return ret;
		}
		#endregion

		#region Loading

		public static GameRoot Load(string filepath, NetManagerFactory netManager, bool paused = false)
		{
			string fileName = Path.GetFileNameWithoutExtension(filepath);
			using (FileStream fileStream = new FileStream(filepath, FileMode.Open, FileAccess.Read))
			{
				GameRoot game = Load(fileStream, netManager, paused);
				game._lastSaveFile = filepath;
				Logger.Log("Loaded game named '" + fileName + "'.");
				return game;
			}
		}

		/// <summary>
		/// Loads a game from the specified stream.
		/// </summary>
		/// <param name="stream">The stream to load the game from.</param>
		/// <returns>The deserialized game.</returns>
		public static GameRoot Load(Stream stream, NetManagerFactory netManager, bool paused = false)
		{
			// New-format files carry an uncompressed property node (mode name and thumbnail) after
			// the header. It is read here only to advance the stream to the compressed body.
			// Old-header files have no such node and go straight to the GZip section.
			if (stream.CheckHeader(SAVE_FILE_HEADER))
			{
				var userProperties = new OBNode(stream);
			}
			else if (!stream.CheckHeader(SAVE_FILE_HEADER_OLD))
			{
				throw new IncompatibleSavedGameVersionException();
			}

			// The GZip stream is left open over the caller's stream, matching how SaveTo writes
			// it.
			using (GZipStream zipStream = new GZipStream(stream, CompressionMode.Decompress, true))
			{
				OBNode obnd = new OBNode(zipStream);
				GameRoot game = Load(obnd, netManager, paused);
				return game;
			}
		}

		/// <summary>
		/// Reads the header of a saved game (mode, thumbnail and the details its mode adds, such as
		/// a career's credits and fame); an unreadable file gives an empty header.
		/// </summary>
		public static GameSaveHandler.SaveHeaderInfo GetHeaderInfo(string filepath)
		{
			return GameLoadHandler.GetHeaderInfo(filepath);
		}

		public static void GetHeaderInfo(string filepath, out string? mode, out byte[]? thumbnailData)
		{
			mode = null;
			thumbnailData = null;
			try
			{
				// Only new-header files yield header info. Any failure, including a missing or
				// corrupt file, leaves both outputs null.
				using (FileStream fileStream = new FileStream(filepath, FileMode.Open, FileAccess.Read))
				{
					if (fileStream.CheckHeader(SAVE_FILE_HEADER))
					{
						OBNode obnd = new OBNode(fileStream);
						mode = App.ObjectsBitsSerializer.ReadOptionalFromPath<string>(obnd, "Mode", null);
						thumbnailData = App.ObjectsBitsSerializer.ReadOptionalFromPath<byte[]>(obnd, "Thumbnail", null);
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Loads a game from the specified object parameter file tree.
		/// </summary>
		/// <param name="node">The root node of the tree to load from.</param>
		/// <returns>The deserialized game.</returns>
		public static GameRoot Load(OBNode node, NetManagerFactory netManager, bool paused = false)
		{
			if (netManager == null)
				throw new ArgumentNullException(nameof(netManager));

			#region Upgrade format
			// The tree is upgraded in place before reading, so the reader only ever sees the
			// current layout. SaveTo stamps the version as 5.
			SavedGameUpgrader.Upgrade(node);
			#endregion

			using (SerialState.BeginOperation())
			{
				#region Custom data
				// The private constructor chain pulls the NetManagerFactory from this operation,
				// so it must be set before Read.
				SerialState.CurrentOperation.SetCustomObject(netManager);
				#endregion
				GameRoot game = App.ObjectsBitsSerializer.Read<GameRoot>(node);

				if (paused)
				{
					// Paused loading freezes the sim three ways: the multiplayer pause flag, the
					// clock pause and a zero time scale.
					game.Sim.IsPaused = new MPValue<bool>(true);
					game.Sim.Clock.Paused = true;
					game.Sim.Clock.ScaleFactor = 0f;
				}

				return game;
			}
		}

		public static GameRoot? TryLoad(string filepath, NetManagerFactory netManager, bool showErrorDialog, bool paused = false)
		{
			GameRoot? newGame = null;
			try
			{
				newGame = Load(filepath, netManager, paused);
			}
			catch (Exception e)
			{
				Logger.Log(e.ToString());
				ErrorReporter.OnLoadGameError(Path.GetFileName(filepath), e);

#pragma warning disable CS4014 // Compiler incorrectly thinks that we need to await this line. https://github.com/dotnet/csharplang/discussions/2258#discussioncomment-869317
				if (showErrorDialog)
					OneButtonDialog.Show(Strings.FormatText("Misc/LoadGameError", StringTools.EscapeForXml(e.GetBaseException().Message)));
#pragma warning restore CS4014
			}
			return newGame;
		}

#pragma warning disable CS1998 // Async method lacks 'await' operators and will run synchronously
#pragma warning disable CS4014 // Compiler incorrectly thinks that we need to await this line. https://github.com/dotnet/csharplang/discussions/2258#discussioncomment-869317
		public static async Task<GameRoot?> TryLoadAsync(string filepath, NetManagerFactory netManager, bool showLoadingDialog = true, bool showErrorDialog = true, bool paused = false)
		{
			ZeroButtonDialog? zeroButtonDialog = null;
			Task? zeroButtonDialogTask = null;

			// Show the "Loading..." dialog and return when it's been highlighted
			if (showLoadingDialog)
			{
				zeroButtonDialog = new ZeroButtonDialog(Strings.GetText("LoadSaveGame/Loading"));
				zeroButtonDialogTask = App.Director.PushState(zeroButtonDialog);
				await App.Clock.UntilElapsed((Time)0.3f);
			}

			GameRoot? newGame = null;
			string? error = null;
			try
			{
				// Load the game on another thread
				newGame = await Task.Run(() => Load(filepath, netManager, paused));
				// Make this thread the main thread of the loaded game
				newGame?.SetMainThread(System.Threading.Thread.CurrentThread);
			}
			catch (Exception e)
			{
				Logger.Log(e.ToString());
				ErrorReporter.OnLoadGameError(Path.GetFileName(filepath), e);
				if (showErrorDialog)
				{
					error = Strings.FormatText("Misc/LoadGameError", StringTools.EscapeForXml(e.GetBaseException().Message));
				}
			}

			// Pop the loading dialog if needed
			if (zeroButtonDialog != null)
			{
				App.Director.PopState(zeroButtonDialog);
#pragma warning disable CS8602 // Dereference of a possibly null reference.
				await zeroButtonDialogTask;
#pragma warning restore CS8602 // Dereference of a possibly null reference.
			}

			// Show an error dialog
			if (error != null)
				await OneButtonDialog.Show(error);

			return newGame;
		}
#pragma warning restore CS1998
#pragma warning restore CS4014

		/// <summary>
		/// Finds the last saved or loaded game and returns its path.
		/// </summary>
		/// <returns>Path of the last loaded or saved game; <c>null</c> if no games have been saved. </returns>
		public static string? GetLastSavedGame()
		{
			List<string> fileLocations = new List<string>();
			if (Directory.Exists(Paths.SavedGamesFolder))
				fileLocations.AddRange(Directory.GetFiles(Paths.SavedGamesFolder, $"*.savedgame"));
			if (Directory.Exists(Paths.AutoSavesFolder))
				fileLocations.AddRange(Directory.GetFiles(Paths.AutoSavesFolder, $"*.savedgame"));
			if (Directory.Exists(Paths.QuickSavesFolder))
				fileLocations.AddRange(Directory.GetFiles(Paths.QuickSavesFolder, $"*.savedgame"));

			string? lastFile = null;
			DateTime lastWriteTime = DateTime.MinValue;
			foreach (string f in fileLocations)
			{
				DateTime writeTime = File.GetLastWriteTime(f);
				if (writeTime > lastWriteTime)
				{
					lastFile = f;
					lastWriteTime = writeTime;
				}
			}

			return lastFile;
		}
		#endregion

		#region State Events
		protected override void PushedDelayed()
		{
			PushingDelayed?.Invoke(this, EventArgs.Empty);
			// Pushing the state restarts the auto-save interval, so a just-loaded game does not
			// auto-save immediately.
			_lastSaveTime = App.Clock.Time;
			App.Director.InputEnded += OnAfterAppInput;
			Logger.Log("Game pushed onto stack.");
			Logger.Log("Game mode is: " + Mode.GetType().Name);
		}
		protected override void PoppedDelayed()
		{
			Logger.Log("Game popped off stack.");
			App.Director.InputEnded -= OnAfterAppInput;
			PoppingDelayed?.Invoke(this, EventArgs.Empty);

			// Dispose this game state
			Dispose();
			App.Director.QueueGC();
		}

		protected override void Pushed()
		{
			App.Director.ExitRequested += OnExitRequested;
			Pushing?.Invoke(this, EventArgs.Empty);
		}
		protected override void Popped()
		{
			App.Director.ExitRequested -= OnExitRequested;
			Popping?.Invoke(this, EventArgs.Empty);
		}

		protected override void ActivatedDelayed()
		{
			App.Window.Deactivated += OnWindowDeactivated;
			ActivatingDelayed?.Invoke(this, EventArgs.Empty);
			Sim.DefaultAudioGroup.ResumeAll();
			Gui.OnActivated();
		}
		protected override void DeactivatedDelayed()
		{
			Sim.DefaultAudioGroup.PauseAll();
			App.Window.Deactivated -= OnWindowDeactivated;
			DeactivatingDelayed?.Invoke(this, EventArgs.Empty);
			Gui.OnDeactivated();
		}
		#endregion

		#region Input

		protected override void Input(Action inputParent)
		{
			_inputTasks.Value++;
			Gui.Input();
			Cursor = Gui.Cursor;
			float factor = MapDisplayFactor;
			// Input reaches the map only when it is fully shown and the sim only when it is fully
			// hidden. Mid-fade, neither gets input.
			if (factor >= 1)
			{
				// 100% map
				Map.Input(!Gui.Reacted);
				Mode.InputMap();
			}
			else
			{
				if (factor <= 0)
				{
					// 100% sim
					Sim.Input(!Gui.Reacted);
				}
			}
			Mode.Input();

			Gui.InputSelectionState();
			_afterInputTasks.Value++;
		}

		/// <summary>
		/// Sleeps the async task (without blocking) until <paramref name="count"/> more input passes
		/// of this game have started.
		/// </summary>
		public Task UntilInput(int count = 1)
		{
			return _inputTasks.UntilDelta(count);
		}

		/// <summary>
		/// Sleeps the async task (without blocking) until <paramref name="count"/> more update passes
		/// of this game have started.
		/// </summary>
		public Task UntilUpdate(int count = 1)
		{
			return _updateTasks.UntilDelta(count);
		}

		/// <summary>
		/// Sleeps the async task (without blocking) until this game has been drawn
		/// <paramref name="count"/> more times.
		/// </summary>
		public Task UntilAfterDraw(int count = 1)
		{
			return UntilDraw(count);
		}

		/// <summary>
		/// Sleeps the async task (without blocking) until <paramref name="count"/> more input passes
		/// of this game have finished.
		/// </summary>
		public Task UntilAfterInput(int count = 1)
		{
			return _afterInputTasks.UntilDelta(count);
		}

		private void OnAfterAppInput(object? sender, EventArgs e)
		{
			NetManager.Update();
		}
		#endregion

		#region Timing

		protected override void Update(Action updateParent)
		{
			_updateTasks.Value++;
			float factor = MapDisplayFactor;
			NetManager.AdvanceNetworkTime(out bool updateInputTickTimes);
			// The body runs once even when AdvanceNetworkTime reports nothing to catch up. It then
			// repeats while network time has further steps to process, so a slow frame can run
			// several map, sim and mode updates in a row.
			do
			{
				if (factor > 0)
					Map.Update();
				if (updateInputTickTimes)
					Mode.OnInputTick(NetManager.InputTickInterval);
				// Sim keeps ticking while fully on the map only during a node jump that holds more
				// than one save block: the jump's own block plus the one DoLocalPlayerFtlJump's
				// auto-save holds while IsDoingNodeJump is set. Without this clause the old sim
				// would freeze while the auto-save waits for the frame.
				if (factor < 1 || (IsDoingNodeJump && _gameSaveBlocks > 1))
				{
					if (updateInputTickTimes)
						Sim.OnInputTick(NetManager.InputTickInterval);
					Sim.Update();
				}
				Mode.Update();
			}
			while (NetManager.AdvanceNetworkTime(out updateInputTickTimes));

			// Auto-save timing is checked only while the sim is fully shown.
			if (factor <= 0)
				HandleAutoSave();
		}

		protected override void Draw(Action? drawParent)
		{
			float factor = MapDisplayFactor;
			float smoothFactor = factor.Squared();
			// Draw simulation
			if (factor < 1)
			{
				// The sim zoom blends from its normal scale toward the transition zoom as the map
				// fades in. The squared factor eases the start of the transition.
				Sim.Draw(!Gui.Reacted, Mathx.Lerp(1f, Rules.MapTransitionSimZoomFactor / Sim.Camera.UniformScale, smoothFactor));
				DebugTools?.DrawSimulationOverlays();
			}

			// Draw map
			if (factor >= 1)
			{
				// Fully on map, draw directly to viewport
				Map.Draw(!Gui.Reacted, 1);
				Mode.DrawMap();
			}
			else if (factor > 0)
			{
				// Partially on map, draw to temporary render target
				App.Graphics.UpdateOrCreateFullViewportRenderTarget(ref _tempMapRenderTarget);
				using (App.Graphics.PushRenderTarget(_tempMapRenderTarget))
				{
					Map.Draw(!Gui.Reacted, Mathx.Lerp(Rules.MapTransitionMapZoomFactor / Map.Camera.Node.UniformScale, 1f, smoothFactor));
				}

				// Draw temporary render target
				using var _ = App.Graphics.PushTransform(Matrix.Scaling(1.0f, -1.0f));
				App.Graphics.SetToMaterial(_tempMapRenderTarget);
				var quad = new Quad(
					new Rect(-1, -1, 2, 2),
					new Color(1, 1, 1, factor));
				App.Graphics.Draw(ref quad);
			}

			// The temporary target lives only during a fade and is freed once either end is
			// reached.
			if (_tempMapRenderTarget is not null &&
				(factor <= 0 || factor >= 1))
			{
				_tempMapRenderTarget.Dispose();
				_tempMapRenderTarget = null;
			}

			Gui.Draw();
			(Gui.GetSelectionState() as SelectionStates.BaseSelectionState)?.DrawGuiOverlay();
			Mode.Draw();
		}
		#endregion

		#region Event Handlers
		private void OnWindowDeactivated(object? sender, EventArgs e)
		{
			if (Settings.AutoPauseOnLostFocus
				&& Sim != null
				&& !NetManager.AlwaysUpdate && NetManager.AllowAutoPause)
			{
				NetManager.EnqueueInput(new MPSetPausedInput(true));
			}
		}
		private void OnGameOverlayActivated(bool active)
		{
			// Pause the game if steam overlay was activated
			if (active)
				OnWindowDeactivated(null, EventArgs.Empty);
		}

		private async void OnExitRequested(object? sender, CancelEventArgs e)
		{
			// The confirmation is skipped when the suppress button state differs from developer
			// mode. In normal mode, holding the button skips the dialog. In developer mode the
			// dialog is skipped by default and shown only while the button is held.
			if ((bool)Inputs.General.SuppressConfirmation != GameApp.IsDeveloperMode)
				return; // Skip exit dialog

			// Cancel must be set before the first await, otherwise the director has already read
			// the args and exits.
			e.Cancel = true; // Cancel exiting now so we can confirm it with the player
			DateTime currTime = DateTime.Now;
			// When no dialog is open, _isShowingQuitDialogSince is null, so the lifted comparison
			// is false and the request continues. A second request within 1s of opening is
			// swallowed. A later one falls through and exits directly below.
			if (currTime < _isShowingQuitDialogSince + TimeSpan.FromSeconds(1))
				return; // Ignore exit requests that arrive right after the dialog was opened

			// Don't interrupt a zero-button dialog that is on screen
			var topState = App.Director.PeekState();
			if (topState is ZeroButtonDialog)
				return;

			// If the quit dialog is already open, exit right away
			if (_isShowingQuitDialogSince != null)
			{
				App.Director.Exit();
				return;
			}


			// Ask the player to confirm exiting
			_isShowingQuitDialogSince = DateTime.Now;
			if (await TwoButtonDialog.Show(NetManager.QuitGameText) == TwoButtonDialog.DialogResponse.Option1)
				App.Director.Exit();

			_isShowingQuitDialogSince = null;
		}

		private async void HandleAutoSave()
		{
			if (Settings.AutoSave)
			{
				if (Sim != null && App.Clock.Time > _lastSaveTime + Settings.AutoSaveInterval && !IsGameSavingBlocked && Mode.AllowSaveGame)
				{
					await AutoSave();
				}
			}
			else
			{
				// With auto-save off, the timer keeps resetting, so turning it on later waits a
				// full interval.
				_lastSaveTime = App.Clock.Time;
			}
		}

		protected override bool AlwaysUpdate()
		{
			// During an async save the game never updates in the background, whatever the net
			// manager says.
			return !_isSavingAsync && NetManager.AlwaysUpdate;
		}
		#endregion

		#region Nested Types

		/// <summary>
		/// Disposing this struct more than once, or disposing a copy of it, unblocks more than
		/// once. The extra call throws.
		/// </summary>
		public readonly struct GameSavingUnblocker : IDisposable
		{
			private readonly GameRoot _game;

			public GameSavingUnblocker(GameRoot game)
			{
				if (game == null)
					throw new ArgumentNullException(nameof(game));
				_game = game;
			}

			public void Dispose()
			{
				_game.UnblockGameSaving();
			}
		}

		public readonly struct MapInteractionUnblocker : IDisposable
		{
			private readonly GameRoot _game;

			public MapInteractionUnblocker(GameRoot game)
			{
				if (game == null)
					throw new ArgumentNullException(nameof(game));
				_game = game;
			}

			public void Dispose()
			{
				_game.UnblockMapInteraction();
			}
		}
		#endregion
	}
}
