using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Backgrounds;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.GalaxyMap;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Garvetix.Input;
using Garvetix.Modes;
using Garvetix.Nebulas;
using Garvetix.Resources;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Special;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.Doodads;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Physics2D.Dynamics;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Simulation;

/// <summary>
/// Called once at the start or end of the next microupdate step (see
/// <see cref="SimRoot.AddOneTimePreMicroUpdateCallback"/>).
/// </summary>
internal delegate void SimMicroUpdateCallback(FixedUpdater microUpdater, SimRoot sim, object? customData);

/// <summary>
/// A sim object with a gameplay step that runs once per sim tick, in the order of its bucket
/// (see <see cref="MicroUpdateBuckets"/>).
/// </summary>
internal interface IMicroUpdateableSimObject
{
	void MicroUpdate(FixedUpdater microUpdater, SimRoot sim);
}

/// <summary>
/// The root of one simulation (the battle space of a map node, or a menu backdrop): its ships,
/// bullets, doodads, crew, nuggets, stasis objects and effects, its camera and viewport, its clock
/// and its audio group.
/// <para>
/// Time: each fixed update is one sim tick. A lockstep sim only moves its clock when the network
/// manager hands it an input tick (<see cref="OnInputTick"/>), so every peer runs the same ticks; a
/// sim that is not lockstep follows the app's clock. In each tick the microupdates run first, then
/// the scene's fixed updates and physics, then the mode's, then the work queued with
/// <see cref="EnqueueDeterministic(ObjectID, Action)"/>.
/// </para>
/// </summary>
internal class SimRoot : SceneRoot, SimObject.ISimRootMembers, IBackgroundScene, IGridScene, IViewControllerScene, IGenericSerializable
{
	#region Fields
	private readonly Dictionary<ObjectID, SimObject> _objectsByID = new();

	private readonly List<(SimMicroUpdateCallback callback, object? data)> _preMicroUpdateCallbacks = new();
	private readonly List<(SimMicroUpdateCallback callback, object? data)> _postMicroUpdateCallbacks = new();
	private IMicroUpdateableSimObject[] _copiedMicroUpdateables = Array.Empty<IMicroUpdateableSimObject>();

	// Deterministic work runs sorted by key, then in the order it was queued for that key.
	private readonly object _deterministicLock = new();
	private List<(ObjectID key, long order, Action action)> _deterministicQueue = new();
	private List<(ObjectID key, long order, Action action)> _runningDeterministic = new();
	private long _nextDeterministicOrder;
	private readonly ConcurrentQueue<Action> _nonDeterministicQueue = new();

	private readonly Stack<int?> _actionSourcePlayers = new();
	private int _nextGlobalCommandID;
	private int _nextLocalCommandID;

	private SimScriptAccess? _scriptAccess;

	private MPValue<bool> _isPaused;
	private MPValue<float> _clockScale = new MPValue<float>(1f);

	// The seed Rand was made with; a loaded sim is made with it again, then given the saved state.
	private readonly ulong _seed;
	#endregion

	#region Properties
	public SimRules Rules => GameApp.Rules.Simulation;

	/// <summary>
	/// Null for a sim that belongs to no game, such as a menu backdrop.
	/// </summary>
	public GameRoot? Game { get; }

	/// <summary>
	/// The map node this sim is the battle space of; null outside a game.
	/// </summary>
	public MapNode? MapNode { get; }

	/// <summary>
	/// Whether the clock moves only by input ticks (see <see cref="OnInputTick"/>).
	/// </summary>
	public bool IsLockstep { get; }

	/// <summary>
	/// The sim's own random numbers. Every peer draws them in the same order, so only sim logic may
	/// use it.
	/// </summary>
	public FastRand Rand { get; }

	/// <summary>
	/// Plots the crew paths the build tools draw; one is shared, since they are drawn one at a time.
	/// </summary>
	public Garvetix.Ships.Crew.Pathing.CrewPathPlotter BuildCrewPathPlotter { get; } = new();

	/// <summary>
	/// Number of ticks (fixed updates) run so far.
	/// </summary>
	public int Tick => FixedUpdater.FixedUpdateCount;

	/// <summary>
	/// Sim time of the last tick.
	/// </summary>
	public Time LogicalTime => FixedUpdater.LogicalTime;

	/// <summary>
	/// Steps once per tick, before the scene's fixed updates.
	/// </summary>
	public FixedUpdater MicroUpdater { get; }

	/// <summary>
	/// The objects with a gameplay step, by bucket.
	/// </summary>
	public SceneBuckets<IMicroUpdateableSimObject> MicroUpdateables { get; } = new();

	public SimModeManager Mode { get; }
	public CameraNode Camera { get; }
	public SceneViewport Viewport { get; }
	public SimRenderManager Rendering { get; }
	public SimOverlayRenderer Overlays { get; }
	public SimShipsManager Ships { get; }
	public SimBulletsManager Bullets { get; }
	public SimDoodadsManager Doodads { get; }
	public SimCrewManager Crew { get; }
	public SimNuggetManager Nuggets { get; }
	public SimNebulasManager Nebulas { get; }
	public SimStasisManager Stasis { get; }
	public SimResumableEffectsManager ResumableEffects { get; }
	public SharedParticleSystemManager SharedParticleSystems { get; }
	public ConcurrentSoundEffectManager ConcurrentSounds { get; }

	/// <summary>
	/// The local player's selection and what lies under the cursor.
	/// </summary>
	public SimPlayerInputHandler PlayerInput { get; }

	/// <summary>
	/// The object of this sim with <paramref name="id"/>; null when none has it.
	/// </summary>
	public SimObject? this[ObjectID id] => _objectsByID.TryGetValue(id, out SimObject? obj) ? obj : null;

	/// <summary>
	/// The mouse in world coordinates, as of the last <see cref="Input(bool)"/> or
	/// <see cref="Update"/>.
	/// </summary>
	public Vector2 WorldMouseLoc { get; private set; }

	/// <summary>
	/// The part of the world the main view shows.
	/// </summary>
	public RotRect WorldViewRect => Viewport.GetWorldViewRect();

	/// <summary>
	/// The part of the world the game's miniview shows, while it shows this sim; null otherwise.
	/// </summary>
	public RotRect? WorldMiniviewRect =>
		Game != null && Game.Sim == this && Game.Gui.Miniview.IsActive ? Game.Gui.Miniview.GetWorldViewRect() : null;

	/// <summary>
	/// Every node under the sim, depth first (each node before its children).
	/// </summary>
	public IEnumerable<SceneNode> Descendants
	{
		get
		{
			var stack = new Stack<SceneNode>();
			for (int i = Children.Count - 1; i >= 0; i--)
				stack.Push(Children[i]);
			while (stack.Count > 0)
			{
				var node = stack.Pop();
				yield return node;
				for (int i = node.Children.Count - 1; i >= 0; i--)
					stack.Push(node.Children[i]);
			}
		}
	}

	/// <summary>
	/// The components of the sim itself and of every node under it.
	/// </summary>
	public IEnumerable<SceneComponent> DescendantComponents =>
		Components.Concat(Descendants.SelectMany(node => node.Components));

	/// <summary>
	/// What scripts (codex and tutorial conditions) may read of this sim.
	/// </summary>
	public SimScriptAccess ScriptAccess => _scriptAccess ??= new SimScriptAccess(this);

	/// <summary>
	/// How many world units one screen pixel covers at the current zoom.
	/// </summary>
	public float PixelToWorldScale => Viewport.TransformScreenOffsetToWorld(new Vector2(1, 0)).Length;

	/// <summary>
	/// The player whose action is being carried out, so that its effects count as theirs; null when
	/// no action is (see <see cref="PushCurrentActionSourcePlayer(int?)"/>).
	/// </summary>
	public int? CurrentActionSourcePlayer => _actionSourcePlayers.Count > 0 ? _actionSourcePlayers.Peek() : null;

	/// <summary>
	/// The game's pause: Displayed is what this machine shows, Confirmed what every peer has
	/// agreed. The clock stops while Confirmed is set.
	/// </summary>
	public MPValue<bool> IsPaused
	{
		get => _isPaused;
		set
		{
			bool wasPaused = _isPaused.Confirmed;
			_isPaused = value;
			Clock.Paused = value.Confirmed;
			if (wasPaused && !value.Confirmed)
				Unpaused?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// The confirmed pause, set for every peer at once.
	/// </summary>
	public bool Paused
	{
		get => IsPaused.Confirmed;
		set => IsPaused = new MPValue<bool>(value);
	}

	/// <summary>
	/// Game speed: sim seconds per real second. The clock runs at the confirmed value.
	/// </summary>
	public MPValue<float> ClockScale
	{
		get => _clockScale;
		set
		{
			_clockScale = value;
			Clock.ScaleFactor = value.Confirmed;
		}
	}
	#endregion

	#region Events
	/// <summary>
	/// Raised when the confirmed pause ends.
	/// </summary>
	public event EventHandler<EventArgs>? Unpaused;
	#endregion

	#region Interface implementations
	float IBackgroundScene.BackgroundDimOpacity => Overlays.BackgroundDimOpacity;

	SceneNode IBackgroundScene.CameraNode => Camera;

	bool IBackgroundScene.IsRenderingMiniview => Rendering.IsRenderingMiniview;

	/// <summary>
	/// The backdrop grid fades out as the ship grid fades in.
	/// </summary>
	float IGridScene.GridOpacity => 1 - Overlays.ShipGridOpacity;

	/// <summary>
	/// Zoom sounds fade out as the galaxy map takes over the screen.
	/// </summary>
	float IViewControllerScene.ZoomSoundVolume => 1 - (Game?.MapDisplayFactor ?? 0);
	#endregion

	#region Constructors
	/// <param name="game">The game the sim belongs to; null for a menu backdrop.</param>
	/// <param name="mapNode">The map node it is the battle space of; null outside a game.</param>
	/// <param name="backgroundKey">The backdrop; null picks one at random.</param>
	/// <param name="createMode">Makes the mode's part of the sim; null for the plain
	/// <see cref="SimModeManager"/>.</param>
	/// <param name="seed">Seed of <see cref="Rand"/>.</param>
	/// <param name="isLockstep">See <see cref="IsLockstep"/>.</param>
	public SimRoot(GameRoot? game, MapNode? mapNode, BackgroundKey? backgroundKey,
		Func<SimRoot, SimModeManager>? createMode, ulong seed, bool isLockstep)
		: this(game, mapNode, backgroundKey, seed, isLockstep)
	{
		// A new sim only: its mode fills it (a sector's stations, a node's bounties).
		Mode = createMode?.Invoke(this) ?? new SimModeManager(this);
		Mode.InitSimRoot();
	}

	/// <summary>
	/// The sim with its managers, before its mode is made or read.
	/// </summary>
	private SimRoot(GameRoot? game, MapNode? mapNode, BackgroundKey? backgroundKey, ulong seed, bool isLockstep)
		: base("Sim", 1f / GameApp.Rules.Simulation.PhysicsUpdatesPerSecond)
	{
		Game = game;
		MapNode = mapNode;
		IsLockstep = isLockstep;
		Rand = new FastRand(seed);
		_seed = seed;
		MicroUpdater = new FixedUpdater(FixedUpdater.Interval);
		PhysicsWorld = new World(Vector2.Zero);
		DefaultAudioGroup = App.Audio.CreateAudioGroup("Sim", AudioGroups.Effects);

		// The camera comes first: the view controller, the viewport and the renderers read it.
		Camera = new CameraNode(this);
		Camera.Parent = this;
		Viewport = new SceneViewport
		{
			ClearColor = null,
			ClearDepth = null,
			ClearStencil = null,
			AspectMode = AspectMode.FixedWidth,
			ForcePixelOrthographicLens = true,
			PixelOrthographicFactor = Rules.Camera.PixelOrthographicFactor / GuiRoot.GlobalUIScale,
			Camera = Camera.Camera
		};

		// The renderers before the overlays, which hook into the render manager's hooks.
		Rendering = new SimRenderManager(this, backgroundKey, mapNode);
		Overlays = new SimOverlayRenderer(this);

		// The managers that are scene components add themselves to the sim.
		Ships = new SimShipsManager(this);
		Bullets = new SimBulletsManager(this);
		Doodads = new SimDoodadsManager(this);
		Crew = new SimCrewManager(this);
		Nuggets = new SimNuggetManager(this);
		Nebulas = new SimNebulasManager(this);
		Stasis = new SimStasisManager(this);
		ResumableEffects = new SimResumableEffectsManager(this);
		SharedParticleSystems = new SharedParticleSystemManager(this);
		ConcurrentSounds = new ConcurrentSoundEffectManager(DefaultAudioGroup);
		PlayerInput = new SimPlayerInputHandler(this);
	}

	/// <summary>
	/// Reads a sim written by <see cref="IGenericSerializable.WriteTo"/>. The game and the map node
	/// come from the serial operation (set by <see cref="GameRoot"/> and the sim archive); the
	/// sim's mode part, what is still in stasis, and the stored ships and doodads are put back
	/// with their own random state, then what lies or flies between them and the view. The mode
	/// does not fill a loaded sim again.
	/// </summary>
	[GenericConstructor]
	protected SimRoot(GenericSerialReader reader)
		: this(SerialState.CurrentOperation.GetCustomObject<GameRoot>(),
			SerialState.CurrentOperation.GetCustomObject<MapNode>(),
			reader.ReadFromPath<BackgroundKey>("Background"),
			reader.ReadFromPath<ulong>("Seed"),
			reader.ReadFromPath<bool>("IsLockstep"))
	{
		// The mode's, the stasis spawners' and the ships' readers find this sim here.
		using var state = SerialState.BeginOperation(this);
		reader.ReadContentFromPath("Rand", Rand);
		Mode = reader.ReadFromPath<SimModeManager>("Mode");
		Stasis.ReadFrom(reader.GetReaderAtPath("Stasis"));
		foreach (var ship in reader.ReadFromPath<Garvetix.Ships.Ship[]>("Ships"))
			Ships.Add(ship, false, false);
		foreach (var doodad in reader.ReadFromPath<Doodad[]>("Doodads"))
		{
			// Doodads whose rules are gone from the game data load as null.
			if (doodad != null)
				Doodads.Add(doodad);
		}
		// After the ships they refer to; the nebulae before the nuggets hidden in them.
		Nebulas.ReadFrom(reader.GetReaderAtPath("Nebulas"));
		Nuggets.ReadFrom(reader.GetReaderAtPath("Nuggets"));
		Crew.ReadFrom(reader.GetReaderAtPath("Crew"));
		Bullets.ReadFrom(reader.GetReaderAtPath("Bullets"));
		ResumableEffects.ReadFrom(reader.GetReaderAtPath("ResumableEffects"));
		Camera.ReadFrom(reader.GetReaderAtPath("Camera"));
	}

	/// <summary>
	/// Writes what a save keeps of the sim: its backdrop, clock kind and random state, its mode
	/// part, its stasis spawners, its ships and doodads, its nebulae, the nuggets, the crew
	/// floating in space, the bullets in flight, the effects still running, and the view.
	/// </summary>
	void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
	{
		writer.WriteToPath("Background", Rendering.Background.Key);
		writer.WriteToPath("Seed", _seed);
		writer.WriteToPath("IsLockstep", IsLockstep);
		writer.WriteToPath("Rand", Rand);
		writer.WriteToPath("Mode", Mode);
		Stasis.WriteTo(writer.GetWriterAtPath("Stasis"));
		writer.WriteToPath("Ships", Ships.AllShips.ToArray());
		writer.WriteToPath("Doodads", Doodads.ToArray());
		Nebulas.WriteTo(writer.GetWriterAtPath("Nebulas"));
		Nuggets.WriteTo(writer.GetWriterAtPath("Nuggets"));
		Crew.WriteTo(writer.GetWriterAtPath("Crew"));
		Bullets.WriteTo(writer.GetWriterAtPath("Bullets"));
		ResumableEffects.WriteTo(writer.GetWriterAtPath("ResumableEffects"));
		Camera.WriteTo(writer.GetWriterAtPath("Camera"));
	}
	#endregion

	#region Time and pausing
	/// <summary>
	/// Hands the sim one input tick of <paramref name="dt"/> real time. A lockstep sim's clock
	/// moves only here (by dt times the clock scale, and not while paused); the ticks it makes room
	/// for run in the next <see cref="Update"/>; the clock of a sim that is not lockstep is left
	/// alone. The mode gets every input tick, the same on every peer.
	/// </summary>
	public void OnInputTick(Time dt)
	{
		if (IsLockstep)
			Clock.Advance(dt);
		Mode.OnInputTick(dt);
	}

	/// <summary>
	/// Carries the time of <paramref name="other"/> over to this sim, so the game's time runs on
	/// without a jump when it switches to this sim.
	/// </summary>
	public void CopyTimeFrom(SimRoot other)
	{
		if (other == null)
			throw new ArgumentNullException(nameof(other));

		Clock.SetTime(other.Clock.Time);
		FixedUpdater.AccumulatedTime = other.FixedUpdater.AccumulatedTime;
		FixedUpdater.LogicalTime = other.FixedUpdater.LogicalTime;
		FixedUpdater.FixedUpdateCount = other.FixedUpdater.FixedUpdateCount;
		MicroUpdater.AccumulatedTime = other.MicroUpdater.AccumulatedTime;
		MicroUpdater.LogicalTime = other.MicroUpdater.LogicalTime;
		MicroUpdater.FixedUpdateCount = other.MicroUpdater.FixedUpdateCount;
		IsPaused = other.IsPaused;
		ClockScale = other.ClockScale;
	}

	/// <summary>
	/// Completes once <paramref name="delay"/> of sim time has passed in ticks.
	/// </summary>
	public async Task UntilLogicalTimeElapsed(Time delay)
	{
		Time end = LogicalTime + delay;
		while (LogicalTime < end)
			await UntilAfterFixedUpdate();
	}

	protected override void AdvanceClockTime()
	{
		// A lockstep clock moves by input ticks only (OnInputTick).
		if (!IsLockstep)
			base.AdvanceClockTime();
	}
	#endregion

	#region Update, input and drawing
	/// <summary>
	/// Runs the ticks that are due, then the frame's update, then the mode's; the queued
	/// presentation work (<see cref="EnqueueNonDeterministic"/>) runs after them.
	/// </summary>
	public override void Update()
	{
		base.Update();
		Mode.Update();
		ExecuteNonDeterministic();
		WorldMouseLoc = Viewport.TransformScreenPointToWorld(App.Mouse.Location);
	}

	/// <summary>
	/// Hands the mouse to the sim; with <paramref name="allowWorldInput"/> unset (the GUI took the
	/// mouse) the world does not react to it.
	/// </summary>
	public void Input(bool allowWorldInput)
	{
		WorldMouseLoc = Viewport.TransformScreenPointToWorld(App.Mouse.Location);

		if (!allowWorldInput)
			Inputs.WorldMouseInputEnabled = false;
		Viewport.Input();
		// Again, as the input may have moved the camera.
		WorldMouseLoc = Viewport.TransformScreenPointToWorld(App.Mouse.Location);
		PlayerInput.HandleInput();
		Mode.Input();
		if (!allowWorldInput)
			Inputs.WorldMouseInputEnabled = true;
	}

	/// <summary>
	/// Draws the sim through <see cref="Viewport"/>, zoomed by <paramref name="zoomScale"/> for this
	/// draw only (the galaxy map transition uses it).
	/// </summary>
	public void Draw(bool allowWorldInput, float zoomScale = 1f)
	{
		if (!allowWorldInput)
			Inputs.WorldMouseInputEnabled = false;
		Viewport.PixelOrthographicFactor = Rules.Camera.PixelOrthographicFactor / GuiRoot.GlobalUIScale;

		var oldZoomScale = Camera.ViewController.FRZoomScale;
		Camera.ViewController.FRZoomScale *= zoomScale;
		Viewport.Draw();
		Mode.Draw();
		Camera.ViewController.UpdateZoomSound();
		Camera.ViewController.FRZoomScale = oldZoomScale;

		if (!allowWorldInput)
			Inputs.WorldMouseInputEnabled = true;
	}

	/// <summary>
	/// One tick: the microupdates, then the scene's fixed updates and physics, then the mode's,
	/// then the deterministic work queued during the tick.
	/// </summary>
	protected override void FixedUpdate()
	{
		MicroUpdater.AccumulatedTime = FixedUpdater.LogicalTime;
		MicroUpdater.Advance(MicroUpdate);

		base.FixedUpdate();
		Mode.FixedUpdate();

		ExecuteQueued();
	}

	private void MicroUpdate()
	{
		RunMicroUpdateCallbacks(_preMicroUpdateCallbacks);

		foreach (int bucket in MicroUpdateables.Keys)
		{
			var updateables = MicroUpdateables.GetBucket(bucket);
			int count = updateables.Count;
			// Walks a copy, so an object may add or remove objects of its bucket while it runs.
			Util.EnsureCapacity(ref _copiedMicroUpdateables, count, false, 2f);
			updateables.CopyTo(_copiedMicroUpdateables);
			for (int i = 0; i < count; i++)
				_copiedMicroUpdateables[i].MicroUpdate(MicroUpdater, this);
			Array.Clear(_copiedMicroUpdateables, 0, count);
		}

		RunMicroUpdateCallbacks(_postMicroUpdateCallbacks);
	}

	private void RunMicroUpdateCallbacks(List<(SimMicroUpdateCallback callback, object? data)> callbacks)
	{
		(SimMicroUpdateCallback callback, object? data)[] toRun;
		lock (callbacks)
		{
			if (callbacks.Count == 0)
				return;
			toRun = callbacks.ToArray();
			callbacks.Clear();
		}
		foreach (var (callback, data) in toRun)
			callback(MicroUpdater, this, data);
	}

	/// <summary>
	/// Runs <paramref name="callback"/> once, before the microupdates of the next tick.
	/// </summary>
	public void AddOneTimePreMicroUpdateCallback(SimMicroUpdateCallback callback, object? customData = null)
	{
		if (callback == null)
			throw new ArgumentNullException(nameof(callback));
		lock (_preMicroUpdateCallbacks)
			_preMicroUpdateCallbacks.Add((callback, customData));
	}

	/// <summary>
	/// Runs <paramref name="callback"/> once, after the microupdates of the next tick.
	/// </summary>
	public void AddOneTimePostMicroUpdateCallback(SimMicroUpdateCallback callback, object? customData = null)
	{
		if (callback == null)
			throw new ArgumentNullException(nameof(callback));
		lock (_postMicroUpdateCallbacks)
			_postMicroUpdateCallbacks.Add((callback, customData));
	}
	#endregion

	#region Queued work
	/// <summary>
	/// Queues sim work (from any thread) to run at the end of the tick, or at the next
	/// <see cref="ExecuteQueued"/>. Work runs sorted by <paramref name="key"/>, and in queued order
	/// for one key, so every peer runs it in the same order however threads interleave.
	/// </summary>
	public void EnqueueDeterministic(ObjectID key, Action action)
	{
		if (action == null)
			throw new ArgumentNullException(nameof(action));
		lock (_deterministicLock)
			_deterministicQueue.Add((key, _nextDeterministicOrder++, action));
	}

	/// <summary>
	/// Like <see cref="EnqueueDeterministic(ObjectID, Action)"/>, handing <paramref name="state"/>
	/// to <paramref name="action"/> so that it needs no closure.
	/// </summary>
	public void EnqueueDeterministic<T>(ObjectID key, T state, Action<T> action)
	{
		if (action == null)
			throw new ArgumentNullException(nameof(action));
		EnqueueDeterministic(key, () => action(state));
	}

	/// <summary>
	/// Queues presentation work that is no part of the sim's state (effects, sounds, warnings), to
	/// run at the end of the next <see cref="Update"/>, in no promised order.
	/// </summary>
	public void EnqueueNonDeterministic(Action action)
	{
		if (action == null)
			throw new ArgumentNullException(nameof(action));
		_nonDeterministicQueue.Enqueue(action);
	}

	/// <summary>
	/// Runs the deterministic work queued so far. With <paramref name="untilEmpty"/>, also the work
	/// that work queues, until none is left; with <paramref name="includeNonDeterministic"/>, the
	/// queued presentation work too.
	/// </summary>
	public void ExecuteQueued(bool untilEmpty = false, bool includeNonDeterministic = false)
	{
		do
		{
			lock (_deterministicLock)
			{
				(_runningDeterministic, _deterministicQueue) = (_deterministicQueue, _runningDeterministic);
			}
			_runningDeterministic.Sort((a, b) =>
			{
				int byKey = a.key.CompareTo(b.key);
				return byKey != 0 ? byKey : a.order.CompareTo(b.order);
			});
			foreach (var (_, _, action) in _runningDeterministic)
				action();
			_runningDeterministic.Clear();

			if (includeNonDeterministic)
				ExecuteNonDeterministic();
		}
		while (untilEmpty && HasQueuedWork(includeNonDeterministic));
	}

	private bool HasQueuedWork(bool includeNonDeterministic)
	{
		lock (_deterministicLock)
		{
			if (_deterministicQueue.Count > 0)
				return true;
		}
		return includeNonDeterministic && !_nonDeterministicQueue.IsEmpty;
	}

	private void ExecuteNonDeterministic()
	{
		// Only what was queued before this call; work queued meanwhile waits for the next one.
		int count = _nonDeterministicQueue.Count;
		for (int i = 0; i < count && _nonDeterministicQueue.TryDequeue(out Action? action); i++)
			action();
	}
	#endregion

	#region Players, commands and objects
	/// <summary>
	/// Makes <paramref name="playerIndex"/> the <see cref="CurrentActionSourcePlayer"/> until the
	/// returned frame is disposed.
	/// </summary>
	public ActionSourcePlayerFrame PushCurrentActionSourcePlayer(int? playerIndex)
	{
		_actionSourcePlayers.Push(playerIndex);
		return new ActionSourcePlayerFrame(this);
	}

	/// <summary>
	/// Pushes the player a hit acts for: the one recorded with the hit, else the source ship's.
	/// </summary>
	public ActionSourcePlayerFrame PushCurrentActionSourcePlayer(HitEffectParams effectParams)
	{
		if (effectParams == null)
			throw new ArgumentNullException(nameof(effectParams));
		return PushCurrentActionSourcePlayer(effectParams.CurrentActionSourcePlayer ?? effectParams.SourceShip?.Metadata.PlayerIndex);
	}

	/// <summary>
	/// Ends a <see cref="PushCurrentActionSourcePlayer(int?)"/>.
	/// </summary>
	public readonly struct ActionSourcePlayerFrame : IDisposable
	{
		private readonly SimRoot _sim;

		public ActionSourcePlayerFrame(SimRoot sim)
		{
			_sim = sim;
		}

		public void Dispose()
		{
			_sim?._actionSourcePlayers.Pop();
		}
	}

	/// <summary>
	/// A command ID every peer allocates in the same order (see
	/// <see cref="GameRoot.AllocGlobalCommandID"/>).
	/// </summary>
	public CommandID AllocGlobalCommandID() =>
		Game != null ? Game.AllocGlobalCommandID() : new CommandID(null, _nextGlobalCommandID++);

	/// <summary>
	/// A command ID of the local player, for commands no other peer sees.
	/// </summary>
	public CommandID AllocLocalCommandID() =>
		Game != null ? Game.AllocLocalCommandID() : new CommandID(null, _nextLocalCommandID++);

	/// <summary>
	/// True when no object in this sim has <paramref name="id"/>.
	/// </summary>
	public bool IsObjectIDAvailable(ObjectID id) => !_objectsByID.ContainsKey(id);

	/// <summary>
	/// Stands for this sim to the music, which fades some tracks out when the sim changes; a sim
	/// resynced from another keeps the other's key (see <see cref="OnResyncedFrom"/>), so a resync
	/// does not count as a change.
	/// </summary>
	public object MusicParamsKey { get; private set; } = new object();

	/// <summary>
	/// Takes over what must carry on from the sim this one was resynced from: the local command ID
	/// counter (the global one comes with the resynced state) and the music key.
	/// </summary>
	public void OnResyncedFrom(SimRoot fromSim)
	{
		if (fromSim == null)
			throw new ArgumentNullException(nameof(fromSim));

		_nextLocalCommandID = fromSim._nextLocalCommandID;
		MusicParamsKey = fromSim.MusicParamsKey;
	}

	/// <summary>
	/// Whether AI ships should keep away from <paramref name="loc"/>: it lies within
	/// <paramref name="buffer"/> of an avoidable doodad with one of <paramref name="tags"/>, or in
	/// reach of a nebula the AI avoids, measured with the nebula's avoid distance.
	/// </summary>
	public bool ShouldAIAvoidLocation(Vector2 loc, HashSet<ID<SimObjectSpawner>> tags, float buffer)
	{
		if (Doodads.ShouldAvoidLocation(loc, tags, buffer))
			return true;
		foreach (var info in Nebulas.GetStrengths(loc, NebulaFeatherType.AvoidDistance))
		{
			if (info.TypeRules.AIShouldAvoid)
				return true;
		}
		return false;
	}

	/// <summary>
	/// The FTL fuel the local player's fleet spends to jump to <paramref name="destNode"/>: the sum
	/// of the costs of their significant ships with FTL drives that can execute commands.
	/// </summary>
	public int GetTotalFtlJumpFuelCost(MapNode destNode) => GetTotalFtlJumpFuelCost(destNode, false, false, null);

	/// <summary>
	/// Like <see cref="GetTotalFtlJumpFuelCost(MapNode)"/>, counting only the ships ready to jump
	/// (<paramref name="readyShipsOnly"/>, the ships a jump takes along) or only the selected ones
	/// (<paramref name="selectedShipsOnly"/>), and handing each counted ship's cost to
	/// <paramref name="fuelCostPerShip"/> when given.
	/// </summary>
	public int GetTotalFtlJumpFuelCost(MapNode destNode, bool readyShipsOnly, bool selectedShipsOnly,
		IDictionary<Garvetix.Ships.Ship, int>? fuelCostPerShip)
	{
		if (destNode == null)
			throw new ArgumentNullException(nameof(destNode));

		int total = 0;
		foreach (var ship in Ships.LocalPlayerSignificantShips)
		{
			if (!ship.Ftl.HasFtlDrives || !ship.Commands.CanExecuteCommands)
				continue;
			if (readyShipsOnly && !ship.Ftl.IsReadyToJump)
				continue;
			if (selectedShipsOnly && !PlayerInput.IsShipSelected(ship))
				continue;

			int cost = ship.Ftl.GetTotalFtlJumpFuelCost(destNode);
			if (fuelCostPerShip != null)
				fuelCostPerShip[ship] = cost;
			total += cost;
		}
		return total;
	}

	/// <summary>
	/// The FTL fuel <paramref name="ships"/> spend on a local jump (within this sim) to
	/// <paramref name="dest"/>; <paramref name="affordable"/> tells whether every one of them has
	/// the fuel for its part. Each ship's cost and jump distance go to
	/// <paramref name="fuelCostPerShip"/> when given.
	/// </summary>
	public int GetTotalFtlJumpFuelCost(IEnumerable<Garvetix.Ships.Ship> ships, Vector2 dest, out bool affordable,
		IDictionary<Garvetix.Ships.Ship, (int FuelCost, float Distance)>? fuelCostPerShip = null) =>
		GetTotalLocalFtlJumpFuelCost(ships, ship => (ship.Ftl.GetFtlLocalJumpFuelCost(dest, out float distance), distance),
			out affordable, fuelCostPerShip);

	/// <summary>
	/// Like <see cref="GetTotalFtlJumpFuelCost(IEnumerable{Ships.Ship}, Vector2, out bool, IDictionary{Ships.Ship, ValueTuple{int, float}}?)"/>,
	/// for a local jump to the ship <paramref name="destShip"/> (a gate or a landmark).
	/// </summary>
	public int GetTotalFtlJumpFuelCost(IEnumerable<Garvetix.Ships.Ship> ships, Garvetix.Ships.Ship destShip, out bool affordable,
		IDictionary<Garvetix.Ships.Ship, (int FuelCost, float Distance)>? fuelCostPerShip = null) =>
		GetTotalLocalFtlJumpFuelCost(ships, ship => (ship.Ftl.GetFtlLocalJumpFuelCost(destShip, out float distance), distance),
			out affordable, fuelCostPerShip);

	private static int GetTotalLocalFtlJumpFuelCost(IEnumerable<Garvetix.Ships.Ship> ships,
		Func<Garvetix.Ships.Ship, (int FuelCost, float Distance)> getCost, out bool affordable,
		IDictionary<Garvetix.Ships.Ship, (int FuelCost, float Distance)>? fuelCostPerShip)
	{
		if (ships == null)
			throw new ArgumentNullException(nameof(ships));

		int total = 0;
		affordable = true;
		foreach (var ship in ships)
		{
			var cost = getCost(ship);
			if (cost.FuelCost > ship.Ftl.GetTotalFuel())
				affordable = false;
			if (fuelCostPerShip != null)
				fuelCostPerShip[ship] = cost;
			total += cost.FuelCost;
		}
		return total;
	}

	/// <summary>
	/// Where a ship of bounds <paramref name="shipBounds"/> (centered on the origin) comes out of
	/// the stasis gate <paramref name="gate"/>, leaving it in <paramref name="dir"/>: just clear of
	/// the gate's spawn point along that direction.
	/// </summary>
	public Vector2 GetFtlJumpInLocation(Circle shipBounds, StasisFtlGate gate, Direction dir)
	{
		if (gate == null)
			throw new ArgumentNullException(nameof(gate));
		return gate.StasisSpawner.Location + Vector2.FromAngle(dir) * shipBounds.Radius;
	}

	/// <summary>
	/// Where <paramref name="ship"/> comes out of the gate <paramref name="gate"/>, leaving it in
	/// <paramref name="dir"/>: the ship's bounding circle just clear of the gate ship's along that
	/// direction.
	/// </summary>
	public Vector2 GetFtlJumpInLocation(Garvetix.Ships.Ship ship, FtlGate gate, Direction dir)
	{
		if (ship == null)
			throw new ArgumentNullException(nameof(ship));
		if (gate == null)
			throw new ArgumentNullException(nameof(gate));

		Circle gateBounds = gate.Ship.DetWorldBoundingCircle;
		float distance = gateBounds.Radius + ship.Physics.WorldBoundingCircle.Radius;
		return gateBounds.Center + Vector2.FromAngle(dir) * distance;
	}

	void SimObject.ISimRootMembers.OnSimObjectAdded(SimObject obj) => _objectsByID.Add(obj.UniqueID, obj);

	void SimObject.ISimRootMembers.OnSimObjectRemoved(SimObject obj) => _objectsByID.Remove(obj.UniqueID);

	/// <summary>
	/// Feeds the sim's state into <paramref name="iHash"/>, to check that every peer's sim is the
	/// same.
	/// </summary>
	public void GetIntegrityHash(IntegrityHash iHash)
	{
		Tick.GetIntegrityHash(iHash);
		Ships.GetIntegrityHash(iHash);
		Bullets.GetIntegrityHash(iHash);
		Doodads.GetIntegrityHash(iHash);
		Crew.GetIntegrityHash(iHash);
		Nuggets.GetIntegrityHash(iHash);
		Nebulas.GetIntegrityHash(iHash);
		Stasis.GetIntegrityHash(iHash);
		Mode.GetIntegrityHash(iHash);
	}
	#endregion

	public override void Dispose()
	{
		Mode.Dispose();
		Rendering.Dispose();
		base.Dispose();
		DefaultAudioGroup.Dispose();
	}
}
