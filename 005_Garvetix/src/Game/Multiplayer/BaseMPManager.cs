/*
 * Runs a lockstep multiplayer game. Local inputs run at once for display, are packed into numbered
 * input ticks scheduled a delay ahead, and are queued locally and sent to peers. The game moves to
 * the next tick only when every player who has not left has queued input for it. Update builds and
 * sends the outgoing ticks and banks real time. AdvanceNetworkTime spends that time up to the next
 * tick boundary, then dequeues and executes every player's tick in player-ID order, records it,
 * runs queued sim work, checks sync and completes tick waiters. Connection loss, host RPCs and
 * popping the game state all lead to EndGame, and an out-of-sync RPC stops ticking and hands over
 * to the subclass's ResyncGame.
 */
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui.Multiplayer;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.Multiplayer;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Halfling.Logging;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Garvetix.Game.Multiplayer;

internal abstract class BaseMPManager : NetManager
{
	/// <summary>
	/// Per-player state: an ordered queue of that player's input ticks, which must arrive as a
	/// contiguous run starting at 1, plus the latency reported by the host, a leave flag and
	/// whether this player is holding up the next tick.
	/// </summary>
	private class PlayerInfo : MPPlayer
	{
		private readonly BaseMPManager _mpManager;

		/// <summary>
		/// Tick numbers rise by one along the queue, so the head is always the next tick to
		/// execute.
		/// </summary>
		private readonly Queue<InputTick> _inputTicks = new Queue<InputTick>();

		private bool _hasLeftGame;

		private Time _latency;

		/// <summary>
		/// The only tick number EnqueueInputTick accepts next. For example, after tick 5 is queued
		/// it becomes 6, and a tick 7 would throw.
		/// </summary>
		private int _nextExpectedInputTick = 1;

		private bool _isDelayingGame;

		public override MessengerID PlayerID { get; }

		public override int PlayerIndex { get; set; }

		public override string Name { get; }

		public int QueuedInputTicks => _inputTicks.Count;

		public override bool HasLeftGame => _hasLeftGame;

		public override Time Latency => _latency;

		public override bool IsDelayingGame => _isDelayingGame;

		/// <summary>
		/// A player already marked as left gets a leave tick straight away, so the game does not
		/// wait for ticks that will never come.
		/// </summary>
		public PlayerInfo(BaseMPManager mpManager, GameRoot game, MessengerID playerID, int playerIndex, string name, bool hasLeft)
			: base(game)
		{
			_mpManager = mpManager;
			PlayerID = playerID;
			PlayerIndex = playerIndex;
			Name = name;
			if (hasLeft)
			{
				OnLeftGame();
			}
		}

		/// <summary>
		/// Rejects ticks for another player, gaps and duplicates in numbering, and ticks after
		/// leaving. Any of these would put the lockstep sequence out of step.
		/// </summary>
		public void EnqueueInputTick(InputTick inputTick)
		{
			if (inputTick == null)
			{
				throw new ArgumentNullException("inputTick");
			}
			if (inputTick.PlayerID != PlayerID)
			{
				throw new Exception($"Expected InputTick for player {PlayerID} but enqueued one for {inputTick.PlayerID}.");
			}
			if (inputTick.Tick != _nextExpectedInputTick)
			{
				throw new Exception($"Expected InputTick for {_nextExpectedInputTick} but enqueued one for {inputTick.Tick}.");
			}
			if (HasLeftGame)
			{
				throw new InvalidOperationException($"Received InputTick for player {PlayerID} who has left the game.");
			}
			_inputTicks.Enqueue(inputTick);
			_nextExpectedInputTick = inputTick.Tick + 1;
		}

		/// <summary>
		/// Only the head needs checking because ticks are consumed strictly in order. An empty
		/// queue gives false.
		/// </summary>
		public bool HasQueuedInputTick(int tick)
		{
			if (_inputTicks.Count != 0)
			{
				return _inputTicks.Peek().Tick == tick;
			}
			return false;
		}

		/// <summary>
		/// Callers check HasQueuedInputTick first; on an empty queue, Queue.Dequeue throws.
		/// </summary>
		public InputTick DequeueInputTick(int tick)
		{
			InputTick inputTick = _inputTicks.Dequeue();
			if (inputTick.Tick != tick)
			{
				throw new Exception($"Tried to dequeue inputs for tick {tick} but actually dequeued inputs for tick {inputTick.Tick}.");
			}
			return inputTick;
		}

		/// <summary>
		/// Latency stops updating once the player has left. Otherwise the dictionary indexer throws
		/// if the host's update has no entry for this player.
		/// </summary>
		public void OnHostUpdate(HostUpdate update)
		{
			if (!_hasLeftGame)
			{
				_latency = update.PlayerLatencies[PlayerID];
			}
		}

		/// <summary>
		/// Queues one final tick, holding only an MPPlayerLeftInput, at the next expected number,
		/// so the leave executes at the same tick on every machine. The flag is set after
		/// enqueueing because EnqueueInputTick refuses ticks from a player who has left, which also
		/// makes a second call throw.
		/// </summary>
		public void OnLeftGame()
		{
			InputTick inputTick = InputTick.Alloc(PlayerID, _nextExpectedInputTick, _nextExpectedInputTick);
			using (TempMemoryStream tempMemoryStream = TempMemoryStream.Alloc())
			{
				MPInput thisPlayerJustLeftInput = new MPPlayerLeftInput();
				// Written with the declared type MPInput, the same type the tick executor reads
				// the bytes back as.
				_mpManager._serializer.Write(tempMemoryStream.Writer, thisPlayerJustLeftInput, typeof(MPInput));
				inputTick.Inputs.Add(tempMemoryStream.ToArray());
				EnqueueInputTick(inputTick);
				_hasLeftGame = true;
			}
		}

		/// <summary>
		/// IsReadyForTick sets this every time it checks a tick.
		/// </summary>
		public void SetIsDelayingGame(bool isDelayingGame)
		{
			_isDelayingGame = isDelayingGame;
		}
	}

	/// <summary>
	/// One player's inputs for one tick, pooled and reference-counted. Inputs stay as serialized
	/// bytes, so the same bytes are sent, executed, recorded and replayed.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	protected class InputTick : ReferenceCounted
	{
		[Serialize]
		public MessengerID PlayerID { get; private set; }

		[Serialize]
		public int Tick { get; private set; }

		/// <summary>
		/// The local input tick that was current when this tick was built. Tick is that value plus
		/// the delay. Replays show the local player's inputs at OriginalTick and execute confirmed
		/// inputs at Tick.
		/// </summary>
		[Serialize]
		public int OriginalTick { get; private set; }

		/// <summary>
		/// The list has no setter, so reading fills the instance's own list.
		/// </summary>
		[Serialize(ReadContentOnly = true)]
		public List<byte[]> Inputs { get; } = new List<byte[]>();


		/// <summary>
		/// Not serialized, so it exists only on the sender's own ticks. It holds one entry per
		/// input, matched to Inputs by index.
		/// </summary>
		public List<object> InputsLocalData { get; set; }

		/// <summary>
		/// Makes the pool build instances through the private constructor.
		/// </summary>
		static InputTick()
		{
			ObjectPool<InputTick>.Allocator = () => new InputTick();
		}

		private InputTick()
		{
		}

		/// <summary>
		/// The caller receives the single reference; instances reused from the pool were reset by
		/// Destroy.
		/// </summary>
		public static InputTick Alloc()
		{
			InputTick result = ObjectPool<InputTick>.Alloc();
			result._refCount = 1;
			return result;
		}

		public static InputTick Alloc(MessengerID playerID, int tick, int originalTick)
		{
			InputTick result = Alloc();
			result.PlayerID = playerID;
			result.Tick = tick;
			result.OriginalTick = originalTick;
			return result;
		}

		/// <summary>
		/// The deserializer builds ticks through the pool too, so received ticks are released the
		/// same way as local ones.
		/// </summary>
		[GenericConstructor]
		private static InputTick ReadFrom(GenericSerialReader reader)
		{
			InputTick result = Alloc();
			reader.ReadContent(result);
			return result;
		}

		/// <summary>
		/// Resets every field before recycling, so a reused tick starts with no player, tick or
		/// inputs.
		/// </summary>
		protected override void Destroy()
		{
			PlayerID = MessengerID.Zero;
			Tick = 0;
			OriginalTick = 0;
			Inputs.Clear();
			InputsLocalData = null;
			ObjectPool<InputTick>.Recycle(this);
		}
	}

	/// <summary>
	/// A pooled message carrying the host's input tick delay, integrity hashes and per-player
	/// latencies.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	protected class HostUpdate : ReferenceCounted
	{
		[Serialize]
		public int InputTickDelay { get; set; }

		[Serialize(ReadContentOnly = true)]
		public List<IntegrityHash> IntegrityHashes { get; } = new List<IntegrityHash>();


		[Serialize(ReadContentOnly = true)]
		public Dictionary<MessengerID, Time> PlayerLatencies { get; } = new Dictionary<MessengerID, Time>();


		static HostUpdate()
		{
			ObjectPool<HostUpdate>.Allocator = () => new HostUpdate();
		}

		private HostUpdate()
		{
		}

		public static HostUpdate Alloc()
		{
			HostUpdate result = ObjectPool<HostUpdate>.Alloc();
			result._refCount = 1;
			return result;
		}

		public static HostUpdate Alloc(int inputTickDelay)
		{
			HostUpdate result = Alloc();
			result.InputTickDelay = inputTickDelay;
			return result;
		}

		[GenericConstructor]
		private static HostUpdate ReadFrom(GenericSerialReader reader)
		{
			HostUpdate result = Alloc();
			reader.ReadContent(result);
			return result;
		}

		/// <summary>
		/// The hashes are reference-counted themselves, so each is released before the list is
		/// cleared.
		/// </summary>
		protected override void Destroy()
		{
			InputTickDelay = 0;
			for (int i = 0; i < IntegrityHashes.Count; i++)
			{
				IntegrityHashes[i].Release();
			}
			IntegrityHashes.Clear();
			PlayerLatencies.Clear();
			ObjectPool<HostUpdate>.Recycle(this);
		}
	}

	internal enum GameEndReason
	{
		Deliberate,
		Kicked,
		ConnectionLost,
		Resyncing,
		ReturnToGameSetup
	}

	/// <summary>
	/// Type bytes that open each record in the recording file. AdvanceNetworkTime writes type 0
	/// before an input tick, and LoadReplayedInputs dispatches on the byte.
	/// </summary>
	protected const byte RECORDING_TYPE_INPUT_TICK = 0;

	protected const byte RECORDING_TYPE_OUT_OF_SYNC = 1;

	private readonly bool _isHost;

	protected readonly GameSetupScreen _gameSetupScreen;

	protected readonly BinarySerializer _serializer;

	protected readonly ConnectionSet<RemoteConnection> _connections;

	protected readonly ChannelSplitter8 _splitter;

	/// <summary>
	/// Carries input ticks on splitter channel 0.
	/// </summary>
	private readonly SerializedChannel<InputTick> _inputTickChannel;

	/// <summary>
	/// Inputs already executed locally and waiting to be packed into the next tick Update sends.
	/// </summary>
	private readonly List<MPInput> _outgoingInputs = new List<MPInput>();

	private Time _lastProcessedInputTime;

	/// <summary>
	/// Shared IDs count up from 1 and local IDs count down from -1, so the two ranges cannot
	/// overlap.
	/// </summary>
	private int _nextGlobalVoteID = 1;

	private int _nextLocalVoteID = -1;

	/// <summary>
	/// Pending UntilTick calls, each with the tick after which it completes.
	/// </summary>
	private readonly List<(int Tick, TaskCompletionSource Source)> _tickWaiters = new List<(int, TaskCompletionSource)>();

	/// <summary>
	/// Sorted by player ID, so every machine walks players in the same order when executing a tick.
	/// </summary>
	private readonly SortedDictionary<MessengerID, PlayerInfo> _playerInfos = new SortedDictionary<MessengerID, PlayerInfo>();

	/// <summary>
	/// Real time banked by Update and spent by AdvanceNetworkTime. It is zeroed whenever the clock
	/// must not run ahead.
	/// </summary>
	private Time _realDeltaTime;

	private Time _networkTime;

	/// <summary>
	/// Starts at 1, like PlayerInfo's expected tick, since the first tick is numbered 1.
	/// </summary>
	private int _nextInputTickToSend = 1;

	/// <summary>
	/// The last executed tick; 0 before any tick has run.
	/// </summary>
	private int _curInputTick;

	protected BinaryWriter _recording;

	private readonly AbsolutePath _recordingPath;

	/// <summary>
	/// Recorded ticks shown as local-only effects of the local player at their OriginalTick.
	/// </summary>
	private Queue<(InputTick inputTick, int playerIndex)> _displayedReplayInputs;

	/// <summary>
	/// Recorded ticks executed for real at their Tick.
	/// </summary>
	private Queue<(InputTick inputTick, int playerIndex)> _confirmedReplayInputs;

	private bool _gameEnded;

	private bool _isOutOfSync;

	/// <summary>
	/// A recorded integrity hash and its expected values, read by GetHashValidator.
	/// </summary>
	protected IntegrityHash _validateHashRecording;

	protected byte[] _validateHashRecordingBytes;

	[RpcInvoker("OnPlayerLeftRpc")]
	protected readonly RpcActionInvoker<MessengerID, PlayerLeaveCause> _onPlayerLeftRpc;

	[RpcInvoker("ReturnToGameSetupRpc")]
	protected readonly RpcActionInvoker<bool> _returnToGameSetupRpc;

	[RpcInvoker("OnOutOfSyncRpc")]
	protected readonly RpcActionInvoker _onOutOfSyncRpc;

	public NetworkRules Rules => GameApp.Rules.Simulation.Network;

	public override Time NetworkTime => _networkTime;

	public override Time TimeSinceInputTick
	{
		get
		{
			// Tick N starts at N / InputTicksPerSecond. At 20 ticks per second, tick 10 starts at
			// 0.5 s, so a network time of 0.53 s gives 0.03 s.
			Time time = (Time)(NetworkInputTick / (double)Rules.InputTicksPerSecond);
			return NetworkTime - time;
		}
	}

	public override Time InputTickInterval => 1f / Rules.InputTicksPerSecond;

	public override Time TimeSinceLastProcessedInput => NetworkTime - _lastProcessedInputTime;

	public int NetworkInputTick => _curInputTick;

	public sealed override MessengerID LocalPlayerID => GameApp.Messenger.UniqueID;

	/// <summary>
	/// The constructor throws unless the setup includes the local player, so this lookup succeeds
	/// after construction.
	/// </summary>
	public MPPlayer LocalPlayer => _playerInfos[LocalPlayerID];

	public MessengerID HostPlayerID { get; }

	/// <summary>
	/// HostPlayerID is set only from a setup entry marked as host; without one, this lookup throws.
	/// </summary>
	public MPPlayer HostPlayer => _playerInfos[HostPlayerID];

	public sealed override bool AlwaysUpdate => true;

	public override bool AllowLoadNewGame => false;

	public override bool AllowQuitToDesktop => false;

	public override bool AllowAutoPause => false;

	public override bool RequiresNetworkedInputs => true;

	public override bool ShowPlayerBoard => true;

	public override bool ShowTutorials => false;

	public bool IsEnded => _gameEnded;

	public IEnumerable<MPPlayer> Players => _playerInfos.Values;

	public GameChatBox ChatBox { get; }

	/// <summary>
	/// Builds the recording first, then the serializer, channels and RPCs, the players, the chat
	/// box, and finally the event hooks.
	/// </summary>
	protected BaseMPManager(GameSetupScreen gameSetupScreen, GameRoot game, ConnectionSet<RemoteConnection> connections, MPGameInit initForRecording, MPNetworkSetupInfo setupInfo, bool isHost, bool isResync)
		: base(game, setupInfo.EnableDesyncDebugging)
	{
		if (gameSetupScreen == null)
		{
			throw new ArgumentNullException("gameSetupScreen");
		}
		if (connections == null)
		{
			throw new ArgumentNullException("connections");
		}
		if (setupInfo == null)
		{
			throw new ArgumentNullException("setupInfo");
		}
		_isHost = isHost;
		_gameSetupScreen = gameSetupScreen;
		_connections = connections;
		// Recording is made only when a game init is supplied. Failures are logged instead of
		// thrown, so the game starts regardless.
		if (initForRecording != null)
		{
			try
			{
				GameApp.RemoveOldFiles(Paths.MPRecordingsFolder, ".rec", 9);
				Directory.CreateDirectory(Paths.MPRecordingsFolder);
				_recordingPath = Paths.MPRecordingsFolder / $"mp {DateTime.Now:yyyy-MM-dd HH_mm_ss}.rec";
				_recording = new BinaryWriter(System.IO.File.Create(_recordingPath));
				_recording.Write("0.15.18");
				GameApp.BinarySerializer.Write(_recording, initForRecording, typeof(MPGameInit));
			}
			catch (Exception exception)
			{
				Logger.LogError(exception.ToString());
			}
		}
		// A serializer derived from the app's one, with reference serializers so that ships,
		// parts, components and other game objects named by inputs are written as references and
		// resolved against this game.
		_serializer = new BinarySerializer(GameApp.BinarySerializer);
		ShipReferenceSerializer shipReferenceSerializer = new ShipReferenceSerializer(game);
		_serializer.RegisterCustomSerializer(shipReferenceSerializer);
		_serializer.RegisterCustomDeserializer(shipReferenceSerializer);
		PartByShipLocSerializer partByShipLocSerializer = new PartByShipLocSerializer(game);
		_serializer.RegisterCustomSerializer(partByShipLocSerializer);
		_serializer.RegisterCustomDeserializer(partByShipLocSerializer);
		PartComponentByIDSerializer partComponentByIDSerializer = new PartComponentByIDSerializer();
		_serializer.RegisterCustomSerializer(partComponentByIDSerializer);
		_serializer.RegisterCustomDeserializer(partComponentByIDSerializer);
		// The crew, doodads, nuggets, queued constructions and map nodes that inputs name go as
		// references too.
		foreach (object reference in new object[] { new SimObjectReferenceSerializer(game), new NuggetReferenceSerializer(game), new DoodadReferenceSerializer(game),
			new CrewSoulReferenceSerializer(game), new QueuedConstructionReferenceSerializer(game), new MapNodeReferenceSerializer(game) })
		{
			_serializer.RegisterCustomSerializer(reference);
			_serializer.RegisterCustomDeserializer(reference);
		}
		// Channels opened on the splitter: 0 for input ticks, 2 for this manager's RPCs, 9 for the
		// mode's RPCs and 3 for chat.
		_splitter = new ChannelSplitter8(connections.Multicaster);
		_splitter.ThrowIfChannelNotOpen = false;
		_inputTickChannel = new SerializedChannel<InputTick>(_splitter.OpenChannel(0), _serializer);
		_inputTickChannel.MessageReceived += OnInputTickReceived;
		RpcReflector rpcReflector = new RpcReflector(GameApp.Messenger, _splitter.OpenChannel(2), _serializer, isHost);
		rpcReflector.RegisterRpcsFor(this);
		// Only the host's RPC manager is set to pass calls on.
		rpcReflector.Manager.PassesOnCalls = isHost;
		RpcReflector modeRpcReflector = new RpcReflector(GameApp.Messenger, _splitter.OpenChannel(9), _serializer, isHost);
		modeRpcReflector.RegisterRpcsFor(Game.Mode);
		modeRpcReflector.Manager.PassesOnCalls = isHost;
		// LocalPlayer, the chat name and tick sending all look up the local player, so its absence
		// is fatal.
		if (setupInfo.Players.All((MPNetworkPlayerSetupInfo p) => p.PlayerID != LocalPlayerID))
		{
			throw new Exception("SetupInfo does not contain the ID of the local player.");
		}
		foreach (MPNetworkPlayerSetupInfo player in setupInfo.Players)
		{
			// A resync keeps the indices from the previous game; otherwise the mode assigns them.
			int playerIndex = (isResync ? player.PlayerIndex : game.Mode.GetMPPlayerIndex(player.PlayerID, player.PlayerIndex));
			_playerInfos.Add(player.PlayerID, new PlayerInfo(this, game, player.PlayerID, playerIndex, player.Name, player.HasLeft));
			if (player.IsHost)
			{
				HostPlayerID = player.PlayerID;
			}
		}
		string name = _playerInfos[LocalPlayerID].Name;
		ChannelChatProvider textProvider = new ChannelChatProvider(_splitter.OpenChannel(3), TransmitMode.Reliable, isHost);
		// The chat gets a team callback only in team games.
		ChatBox = new GameChatBox(textProvider, new SimpleTextProvider(name), gameSetupScreen.ChatMessages, (!setupInfo.HasTeams) ? null : (() => LocalPlayer.Team));
		ChatBox.Location = new Vector2(10f, 44f);
		game.Gui.RootWidget.Children.Insert(0, ChatBox);
		// The game-state events hook into EndGame and guard simulation switches; a removed
		// connection ends or adjusts the game through the subclass.
		Game.Pushing += OnGamePushed;
		Game.Popping += OnGamePopped;
		Game.SwitchingSimulation += OnGameOnSwitchingSimulation;
		_connections.ConnectionRemoved += OnConnectionClosed;
	}

	/// <summary>
	/// Sends every tick from _nextInputTickToSend up to the current tick plus the delay. For
	/// example, with the current tick at 10, a delay of 3 and tick 12 next, it sends 12 and 13, and
	/// only 13 carries the pending inputs.
	/// </summary>
	public override void Update()
	{
		// While out of sync or after the splitter is closed, nothing is sent, and the banked real
		// time is dropped so the clock does not jump forward on resume. A client sends its first
		// input tick once the host's first has come: a resynced host loads its game only after
		// every client has, and a tick sent before would reach the host's old game.
		if (_isOutOfSync || !_splitter.IsOpen || (!_isHost && _nextInputTickToSend == 1 && !_playerInfos[HostPlayerID].HasQueuedInputTick(1)))
		{
			_realDeltaTime = Time.Zero;
			return;
		}
		int lastTickToSend = _curInputTick + GetInputTickDelay();
		while (_nextInputTickToSend <= lastTickToSend)
		{
			InputTick inputTick = InputTick.Alloc(LocalPlayerID, _nextInputTickToSend, _curInputTick);
			// Earlier ticks go out empty, which keeps this player's numbering contiguous on every
			// peer.
			if (_nextInputTickToSend == lastTickToSend)
			{
				for (int i = 0; i < _outgoingInputs.Count; i++)
				{
					using TempMemoryStream tempMemoryStream = TempMemoryStream.Alloc();
					MPInput input = _outgoingInputs[i];
					_serializer.Write(tempMemoryStream.Writer, input, typeof(MPInput));
					inputTick.Inputs.Add(tempMemoryStream.ToArray());
					// Local data is kept beside the bytes and is not sent.
					inputTick.InputsLocalData = inputTick.InputsLocalData ?? new List<object>();
					inputTick.InputsLocalData.Add(input.GetLocalData());
					// The input is disposed once serialized; from here on its bytes stand for it.
					input.Dispose();
				}
				_outgoingInputs.Clear();
			}
			// The local player's own tick goes into its own queue like a remote one, so its inputs
			// execute at the same tick as on peers.
			_playerInfos[LocalPlayerID].EnqueueInputTick(inputTick);
			_inputTickChannel.SendMessage(inputTick);
			_nextInputTickToSend++;
		}
		_realDeltaTime += GetTargetAdjustedDeltaTime();
	}

	/// <summary>
	/// Returns whether network time moved or a tick ran; isInputTick is true only when a tick
	/// executed.
	/// </summary>
	public override bool AdvanceNetworkTime(out bool isInputTick)
	{
		if (_isOutOfSync || !_splitter.IsOpen)
		{
			isInputTick = false;
			return false;
		}
		double nextTickStart = (_curInputTick + 1.0) / Rules.InputTicksPerSecond;
		// Network time is capped just below the next boundary, so reaching that value means the
		// clock is waiting for the next tick.
		if (_networkTime >= Mathx.BitDecrement(nextTickStart))
		{
			if (IsReadyForTick(_curInputTick + 1))
			{
				_curInputTick++;
				nextTickStart = (_curInputTick + 1.0) / Rules.InputTicksPerSecond;
				CheckGameSyncDebug(IntegrityHashPhase.TickStart, -1);
				foreach (PlayerInfo playerInfo in _playerInfos.Values)
				{
					// After IsReadyForTick passes, only a player who has left, with their leave
					// tick already consumed, can have an empty queue.
					if (playerInfo.QueuedInputTicks <= 0)
					{
						continue;
					}
					using InputTick inputTick = playerInfo.DequeueInputTick(_curInputTick);
					// Only ticks with inputs are recorded, as type byte 0, the tick and the player
					// index. The flush after each record keeps the file complete up to the last
					// recorded tick.
					if (inputTick.Inputs.Count > 0 && _recording != null)
					{
						_recording.Write((byte)0);
						_serializer.Write(_recording, inputTick);
						_recording.Write(playerInfo.PlayerIndex);
						_recording.Flush();
					}
					for (int i = 0; i < inputTick.Inputs.Count; i++)
					{
						MemoryStream stream = new MemoryStream(inputTick.Inputs[i]);
						BinaryReader reader = new BinaryReader(stream);
						using MPInput input = _serializer.Read<MPInput>(reader);
						// A rejected input is still consumed; it just does nothing.
						if (Game.Mode.AllowMPInput(input, playerInfo.PlayerIndex, playerInfo.PlayerID))
						{
							// Local data exists only on ticks this machine built itself.
							if (inputTick.InputsLocalData != null)
							{
								input.SetLocalData(inputTick.InputsLocalData[i]);
							}
							input.Execute(Game, playerInfo.PlayerIndex, playerInfo.PlayerID);
							_lastProcessedInputTime = _networkTime;
						}
					}
				}
				// Replays the local player's recorded inputs as immediate local effects at the
				// tick they were originally issued.
				if (_displayedReplayInputs != null)
				{
					while (_displayedReplayInputs.Count > 0 && _displayedReplayInputs.Peek().inputTick.OriginalTick == _curInputTick)
					{
						(InputTick, int) replayInput = _displayedReplayInputs.Dequeue();
						InputTick inputTick = replayInput.Item1;
						int playerIndex = replayInput.Item2;
						if (playerIndex != LocalPlayer.PlayerIndex)
						{
							continue;
						}
						for (int j = 0; j < inputTick.Inputs.Count; j++)
						{
							MemoryStream stream = new MemoryStream(inputTick.Inputs[j]);
							BinaryReader reader = new BinaryReader(stream);
							using MPInput input = _serializer.Read<MPInput>(reader);
							if (Game.Mode.AllowMPInput(input, playerIndex, inputTick.PlayerID))
							{
								input.ExecuteLocalImmediate(Game);
							}
						}
					}
				}
				if (_confirmedReplayInputs != null)
				{
					// Executes every player's recorded inputs at the tick they were scheduled for.
					while (_confirmedReplayInputs.Count > 0 && _confirmedReplayInputs.Peek().inputTick.Tick == _curInputTick)
					{
						(InputTick, int) replayInput = _confirmedReplayInputs.Dequeue();
						InputTick inputTick = replayInput.Item1;
						int playerIndex = replayInput.Item2;
						for (int k = 0; k < inputTick.Inputs.Count; k++)
						{
							MemoryStream stream = new MemoryStream(inputTick.Inputs[k]);
							BinaryReader reader = new BinaryReader(stream);
							using MPInput input = _serializer.Read<MPInput>(reader);
							if (Game.Mode.AllowMPInput(input, playerIndex, inputTick.PlayerID))
							{
								input.Execute(Game, playerIndex, inputTick.PlayerID);
								_lastProcessedInputTime = _networkTime;
							}
						}
					}
				}
				// Queued sim work runs after all inputs. The sync check, OnTick and tick waiters
				// then see the finished tick.
				Sim.ExecuteQueued();
				CheckGameSync(IntegrityHashPhase.TickStart, 0);
				OnTick(_curInputTick);
				CompleteTickWaiters();
				isInputTick = true;
			}
			else
			{
				// While waiting for a missing tick, banked time is dropped, so the clock does not
				// race ahead once the tick arrives.
				_realDeltaTime = Time.Zero;
				isInputTick = false;
				return false;
			}
		}
		else
		{
			isInputTick = false;
		}
		// Spends banked time without crossing the boundary. At 20 ticks per second with tick 10
		// current, the boundary is 0.55 s; from 0.53 s with 0.05 s banked, time moves to just
		// under 0.55, and about 0.03 s stays banked for the next call.
		double justBeforeNextTick = Mathx.BitDecrement(nextTickStart);
		double newNetworkTime = Mathx.Min((double)(_networkTime + _realDeltaTime), justBeforeNextTick);
		if (newNetworkTime > _networkTime)
		{
			_realDeltaTime -= (Time)newNetworkTime - _networkTime;
			_networkTime = (Time)newNetworkTime;
			return true;
		}
		return isInputTick;
	}

	/// <summary>
	/// Accepted inputs take effect locally at once and then wait for Update to pack them. Empty or
	/// rejected inputs are dropped without being sent.
	/// </summary>
	public sealed override void EnqueueInput(MPInput input)
	{
		if (input == null)
		{
			throw new ArgumentNullException("input");
		}
		if (!input.IsEmpty && Game.Mode.AllowMPInput(input, Game.LocalPlayerIndex, LocalPlayerID))
		{
			input.ExecuteLocalImmediate(Game);
			_outgoingInputs.Add(input);
		}
	}

	/// <summary>
	/// Queue lengths are listed only for remote players.
	/// </summary>
	public override string GetDebugText()
	{
		using TempStringBuilder tempBuilder = TempStringBuilder.Alloc(out var stringBuilder);
		stringBuilder.AppendLine("Input Tick: " + NetworkInputTick.ToString());
		stringBuilder.AppendLine("Input Tick Delay: " + GetInputTickDelay().ToString());
		foreach (PlayerInfo playerInfo in _playerInfos.Values)
		{
			if (playerInfo.PlayerID != LocalPlayerID)
			{
				stringBuilder.AppendLine("Queued Inputs: " + playerInfo.QueuedInputTicks.ToString());
			}
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Closing here stops further ticks being recorded; the path is returned either way.
	/// </summary>
	public override AbsolutePath GetRecordingFile(bool closeFile)
	{
		if (closeFile)
		{
			_recording?.Close();
			_recording = null;
		}
		return _recordingPath;
	}

	/// <summary>
	/// Reads records from the current position to the end of the stream. Each input tick goes into
	/// both replay queues as the same object.
	/// </summary>
	public void LoadReplayedInputs(BinaryReader reader, Stream stream)
	{
		_confirmedReplayInputs = new Queue<(InputTick, int)>();
		_displayedReplayInputs = new Queue<(InputTick, int)>();
		while (stream.Position < stream.Length)
		{
			byte recordType = reader.ReadByte();
			switch (recordType)
			{
			case 0:
			{
				InputTick inputTick = _serializer.Read<InputTick>(reader);
				int playerIndex = reader.ReadInt32();
				_confirmedReplayInputs.Enqueue((inputTick, playerIndex));
				_displayedReplayInputs.Enqueue((inputTick, playerIndex));
				break;
			}
			case 1:
				// Only the last type-1 record read is kept.
				_validateHashRecording = _serializer.Read<IntegrityHash>(reader);
				_validateHashRecordingBytes = reader.ReadBytes(reader.ReadInt32());
				break;
			default:
				throw new Exception($"Unknown recording type {recordType}.");
			}
		}
	}

	/// <summary>
	/// Snapshots the current players, indices, host and leave state, for example as the setup a
	/// resync starts from.
	/// </summary>
	public MPNetworkSetupInfo CreateMPSetupInfo()
	{
		MPNetworkSetupInfo setupInfo = new MPNetworkSetupInfo(ChatBox.HasTeamToggle);
		foreach (PlayerInfo playerInfo in _playerInfos.Values)
		{
			bool isHostPlayer = playerInfo.PlayerID == HostPlayerID;
			setupInfo.Players.Add(new MPNetworkPlayerSetupInfo(playerInfo.PlayerID, playerInfo.PlayerIndex, playerInfo.Name, isHostPlayer, playerInfo.HasLeftGame));
		}
		return setupInfo;
	}

	/// <summary>
	/// Escape closes the chat input first and reports the key as handled.
	/// </summary>
	public override bool OnEscapePressed()
	{
		if (ChatBox.SelfInputActive)
		{
			ChatBox.SelfInputActive = false;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Throws for an unknown ID; TryGetPlayer is the non-throwing form.
	/// </summary>
	public MPPlayer GetPlayer(MessengerID playerID)
	{
		return _playerInfos[playerID];
	}

	public bool TryGetPlayer(MessengerID playerID, out MPPlayer player)
	{
		if (_playerInfos.TryGetValue(playerID, out var playerInfo))
		{
			player = playerInfo;
			return true;
		}
		player = null;
		return false;
	}

	protected abstract int GetInputTickDelay();

	protected abstract bool ValidateSendingPlayer(MessengerID fromID, MessengerID playerID);

	protected abstract void OnConnectionClosed(GameEndReason reason, MessengerID connectionID);

	protected abstract void ResyncGame();

	public override bool IsPlayerHost(MessengerID playerID) => playerID == HostPlayerID;

	/// <summary>
	/// An ID for a new vote. Called while an input executes (<paramref name="synchronized"/>),
	/// every machine advances the same counter at the same tick and so gets the same ID; other
	/// callers get IDs from a local counter that never meets the shared one.
	/// </summary>
	public int AllocGlobalVoteID(bool synchronized)
	{
		return synchronized ? _nextGlobalVoteID++ : _nextLocalVoteID--;
	}

	/// <summary>
	/// For example, with tick 7 current and a count of 3, the task completes once tick 10 has run.
	/// </summary>
	public override Task UntilTick(int count = 1)
	{
		if (count <= 0)
		{
			return Task.CompletedTask;
		}
		TaskCompletionSource source = new TaskCompletionSource();
		_tickWaiters.Add((_curInputTick + count, source));
		return source.Task;
	}

	/// <summary>
	/// Completes the waiters whose tick has run, after its inputs, sim work and OnTick.
	/// </summary>
	private void CompleteTickWaiters()
	{
		// Walks backwards so RemoveAt does not shift entries not yet visited. Each entry is
		// removed before SetResult, so a continuation that runs inline finds the list consistent.
		for (int i = _tickWaiters.Count - 1; i >= 0; i--)
		{
			if (_tickWaiters[i].Tick <= _curInputTick)
			{
				TaskCompletionSource source = _tickWaiters[i].Source;
				_tickWaiters.RemoveAt(i);
				source.SetResult();
			}
		}
	}

	protected virtual void OnTick(int tick)
	{
	}

	/// <summary>
	/// A sender speaking for a player it may not represent is an error and throws.
	/// </summary>
	private void OnInputTickReceived(object sender, DeserializedMessageReceivedEventArgs<InputTick> e)
	{
		InputTick inputTick = e.Message.Object;
		if (!ValidateSendingPlayer(e.Message.SenderID.Value, inputTick.PlayerID))
		{
			throw new Exception($"Player {e.Message.SenderID} is not allowed to send us input on behalf of player {inputTick.PlayerID}.");
		}
		// A game out of sync neither takes nor passes on input ticks: they belong to the game
		// that the resynced one replaces.
		if (_isOutOfSync)
		{
			return;
		}
		// Enqueueing throws on a gap or duplicate, so only accepted ticks are forwarded.
		_playerInfos[inputTick.PlayerID].EnqueueInputTick(inputTick);
		ForwardInputTick(inputTick, e.Message.SenderID.Value, _inputTickChannel);
	}

	protected virtual void ForwardInputTick(InputTick it, MessengerID senderID, SerializedChannel<InputTick> channel)
	{
	}

	/// <summary>
	/// Checks every player without stopping early, so each player's delaying flag is updated.
	/// </summary>
	private bool IsReadyForTick(int tick)
	{
		bool result = true;
		foreach (PlayerInfo playerInfo in _playerInfos.Values)
		{
			bool isReady = playerInfo.HasQueuedInputTick(tick) || playerInfo.HasLeftGame;
			playerInfo.SetIsDelayingGame(!isReady);
			if (!isReady)
			{
				result = false;
			}
		}
		return result;
	}

	/// <summary>
	/// Can run only once. Closing the splitter makes Update and AdvanceNetworkTime return early
	/// from then on.
	/// </summary>
	protected async void EndGame(GameEndReason reason, bool showMessage)
	{
		if (_gameEnded)
		{
			throw new InvalidOperationException($"Game is already ended. (Reason: {reason})");
		}
		_gameEnded = true;
		Logger.Log("Ending game for reason: " + reason);
		OnGameEnding(reason);
		_recording?.Close();
		_recording = null;
		_splitter.Close();
		_connections.ConnectionRemoved -= OnConnectionClosed;
		// Returning to setup and resyncing keep the connections open, so the lobby carries on;
		// every other reason closes all connections and sends the reason to the peers. A resynced
		// game takes the place of this one.
		if (reason == GameEndReason.ReturnToGameSetup || reason == GameEndReason.Resyncing)
		{
			// A resync also pops the game itself, since the resynced game replaces it.
			App.Director.PopStatesUntil(Game, reason == GameEndReason.Resyncing);
			if (reason == GameEndReason.ReturnToGameSetup)
			{
				App.Director.PushState(_gameSetupScreen);
				IAppState matchResultsScreen = Game.Mode.GetMatchResultsScreen();
				_gameSetupScreen.SetMatchResults(matchResultsScreen);
				if (matchResultsScreen != null)
				{
					App.Director.PushState(matchResultsScreen);
				}
			}
			if (showMessage)
			{
				string message = Strings.GetText("Multiplayer/GameEndReason/" + reason);
				OneButtonDialog.Show(message);
			}
		}
		else
		{
			try
			{
				// If disposal throws, the reason is logged before the exception propagates.
				_gameSetupScreen.Dispose();
			}
			catch
			{
				Logger.Log("GameEndReason: " + reason);
				throw;
			}
			using MessageData msg = MessageData.Alloc();
			// Peers read this reason back in OnConnectionClosed under
			// DisconnectionCause.MessageSent.
			_serializer.Write(msg.GetWriter(), reason);
			_connections.CloseAllConnections(msg);
			// Waits for the dialog to close before popping the game and opening a lobby.
			if (showMessage)
			{
				App.Director.PopStatesUntil(Game, includeTop: false);
				string message = Strings.GetText("Multiplayer/GameEndReason/" + reason);
				await OneButtonDialog.Show(message);
				App.Director.PopState(Game);
			}
			// Returns to the LAN or online lobby according to the setting.
			if (Settings.PreferLAN)
			{
				App.Director.PushState(new LanLobbyScreen(_gameSetupScreen.Background.Clone()));
			}
			else
			{
				App.Director.PushState(new OnlineLobbyScreen(GameApp.VLanConnection, _gameSetupScreen.Background.Clone()));
			}
		}
	}

	protected virtual void OnGameEnding(GameEndReason reason)
	{
	}

	/// <summary>
	/// Turns the disconnection cause into a GameEndReason for the subclass; unknown causes throw.
	/// </summary>
	private void OnConnectionClosed(object sender, ConnectionClosedEventArgs<RemoteConnection> e)
	{
		if (IsEnded)
		{
			throw new InvalidOperationException("OnConnectionClosed called after the game was ended.");
		}
		GameEndReason reason;
		switch (e.Cause)
		{
		case DisconnectionCause.Deliberate:
			// The host sees a deliberate close where it closed the connection itself, as it does to
			// kick a player; a client sees one where the host closed without giving a reason.
			reason = (_isHost ? GameEndReason.Kicked : GameEndReason.Deliberate);
			break;
		case DisconnectionCause.MessageSent:
			reason = _serializer.Read<GameEndReason>(e.Message.Data.GetReader());
			break;
		case DisconnectionCause.ConnectionFailure:
			reason = GameEndReason.ConnectionLost;
			break;
		default:
			throw new ArgumentOutOfRangeException();
		}
		OnConnectionClosed(reason, e.Connection.TargetID);
	}

	protected virtual void OnGamePushed(object sender, EventArgs e)
	{
	}

	/// <summary>
	/// Leaving the game screen by any other route ends the game quietly.
	/// </summary>
	protected virtual void OnGamePopped(object sender, EventArgs e)
	{
		if (!_gameEnded)
		{
			EndGame(GameEndReason.Deliberate, showMessage: false);
		}
	}

	private void OnGameOnSwitchingSimulation(object sender, EventArgs e)
	{
		// A simulation already exists here, and replacing it would split the machines' game
		// states.
		if (Game.Sim != null)
		{
			throw new InvalidOperationException("Can't switch simulations in multiplayer games!");
		}
	}

	[Rpc(Accessibility = RpcAccessibility.AllowFromHost)]
	private void OnPlayerLeftRpc(MessengerID playerID, PlayerLeaveCause cause)
	{
		if (IsEnded)
		{
			throw new InvalidOperationException("OnPlayerLeftRpc called after the game was ended.");
		}
		PlayerInfo playerInfo = _playerInfos[playerID];
		playerInfo.OnLeftGame();
		ChatBox.DisplaySystemMessage(MPTools.GetPlayerLeaveMessage(playerInfo.Name, cause));
	}

	[Rpc(Accessibility = RpcAccessibility.AllowFromHost)]
	private void ReturnToGameSetupRpc(bool showMessage)
	{
		if (!IsEnded)
		{
			EndGame(GameEndReason.ReturnToGameSetup, showMessage);
		}
	}

	/// <summary>
	/// Passes the host's latencies to every player.
	/// </summary>
	protected void OnHostUpdate(HostUpdate update)
	{
		foreach (PlayerInfo playerInfo in _playerInfos.Values)
		{
			playerInfo.OnHostUpdate(update);
		}
	}

	[Rpc(Accessibility = RpcAccessibility.AllowFromClient)]
	private void OnOutOfSyncRpc(RpcInfo info)
	{
		if (!_isOutOfSync)
		{
			_isOutOfSync = true;
			_recording?.Close();
			_recording = null;
			bool selfRequestedResync = info.SenderID == LocalPlayerID;
			Metrics.OnOutOfSync(_isHost, selfRequestedResync);
			ResyncGame();
		}
	}

	/// <summary>
	/// Matches only the recorded tick, input tick, phase and bucket. The validator reads expected
	/// values from the recorded bytes in order; any other position gets null.
	/// </summary>
	protected IntegrityHashValidator GetHashValidator(int tick, int inputTick, IntegrityHashPhase phase, int bucket)
	{
		if (_validateHashRecording != null && _validateHashRecording.Tick == tick && _validateHashRecording.InputTick == inputTick && _validateHashRecording.Phase == phase && _validateHashRecording.Bucket == bucket)
		{
			MemoryStream stream = new MemoryStream(_validateHashRecordingBytes);
			BinaryReader reader = new BinaryReader(stream);
			return new IntegrityHashValidator((int hash, out int expectedHash) => hash == (expectedHash = reader.ReadInt32()));
		}
		return null;
	}
}
