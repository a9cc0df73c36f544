using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.CompilerServices;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Garvetix.Modes.Career;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Logging;
using Halfling.ObjectBits;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Simulation.Stasis;

/// <summary>
/// Manages the stasis system for a <see cref="SimRoot"/>. This should be added as a child component to the root.
/// </summary>
internal partial class SimStasisManager : SimComponent, Nugget.ISimStasisManagerMembers, IReadOnlyCollection<StasisSpawner>
{
	#region Public Properties

	/// <inheritdoc/>
	public SimRules Rules => Sim.Rules;

	/// <summary>
	/// The number of stasis spawners currently held by this manager.
	/// </summary>
	public int Count => _stasisSpawnersByID.Count;

	/// <summary>
	/// Gets the stasis spawner with the specified reserved ID, or null if there is none.
	/// </summary>
	/// <param name="id">The reserved <see cref="ObjectID"/> of the spawner.</param>
	public StasisSpawner this[ObjectID id]
	{
		get
		{
			_stasisSpawnersByID.TryGetValue(id, out var spawner);
			return spawner;
		}
	}

	#endregion

	#region Fields

	private readonly List<Vector2> _rootLocs = new List<Vector2>();
	/// <summary>
	/// Dictionary of cell locs to the stasis spawners in those cells,
	/// for cells that should be live. This is the main spawn point table
	/// for stasis spawning.
	/// </summary>
	private readonly Dictionary<IntVector2, TempList<StasisSpawner>> _stasisSpawners = new Dictionary<IntVector2, TempList<StasisSpawner>>();
	/// <summary>
	/// This just has all the same spawners in <see cref="_stasisSpawners"/>,
	/// except in a single flat list instead of by cell.
	/// </summary>
	private readonly Dictionary<ObjectID, StasisSpawner> _stasisSpawnersByID = new Dictionary<ObjectID, StasisSpawner>();
	
	/// <summary>
	/// Dictionary of cell locs to the stasis spawners in those cells,
	/// for cells that can be preloaded. This allows certain stasis spawners
	/// to load in the background before they actually spawn, to alleviate
	/// lag spikes.
	/// </summary>
	private readonly Dictionary<IntVector2, TempList<StasisSpawner>> _preLoadableStasisSpawners = new Dictionary<IntVector2, TempList<StasisSpawner>>();
	/// <summary>
	/// A list of all stasis spawners in <see cref="_preLoadableStasisSpawners"/> that have
	/// already been preloaded in the background.
	/// </summary>
	private readonly HashSet<StasisSpawner> _preloadedStasisSpawners = new HashSet<StasisSpawner>();
	/// <summary>
	/// A list of all stasis spawners that should updated in stasis each update
	/// interval (<see cref="Rules"/>.StasisUpdateInterval).
	/// </summary>
	private readonly List<StasisSpawner> _updateableStasisSpawners = new();

	/// <summary>
	/// Dictionary of cell locs to a list of nugget IDs of the nuggets
	/// in that cell. This is used only for updating which nuggets
	/// to unload, it's not related to stasis spawning.
	/// </summary>
	private readonly SortedDictionary<IntVector2, List<Nugget>> _nuggetsByCell = new SortedDictionary<IntVector2, List<Nugget>>();

	private Time _timeUntilNextUpdate;
	private readonly List<TemporaryPreloadPoint> _temporaryPreloadPoints = new List<TemporaryPreloadPoint>();
	private readonly List<TemporaryRootLoc> _tempRootLocs = new List<TemporaryRootLoc>();

	/// <summary>
	/// Event raised when a spawner with a registered ID is added.
	/// </summary>
	public event EventHandler<StasisSpawner> RegisteredSpawnerAdded;
	/// <summary>
	/// An event raised when a spawner with a registered ID is removed.
	/// </summary>
	public event EventHandler<StasisSpawner> RegisteredSpawnerRemoved;
	private readonly HashSet<ObjectID> _registeredSpawnerIDs = new HashSet<ObjectID>();

	#endregion

	/// <summary>
	/// Feeds the stasis records into <paramref name="iHash"/>, in the order of their IDs, with the
	/// time left until the next stasis update.
	/// </summary>
	public void GetIntegrityHash(IntegrityHash iHash)
	{
		_timeUntilNextUpdate.GetIntegrityHash(iHash);
		_stasisSpawnersByID.Count.GetIntegrityHash(iHash);
		foreach (var id in _stasisSpawnersByID.Keys.OrderBy(id => id))
			_stasisSpawnersByID[id].GetIntegrityHash(iHash);
	}

	#region Constructors

	/// <summary>
	/// Creates a new <see cref="SimStasisManager"/> attached to a <see cref="SimRoot"/>.
	/// </summary>
	/// <param name="sim">The <see cref="SimRoot"/> that this stasis manager is stasising objects for.</param>
	public SimStasisManager(SimRoot sim) : base(sim)
	{
		FixedUpdateBucket = FixedUpdateBuckets.StasisUpdates;
		SelfActive = false;
		sim.Components.Add(this);
	}

	#endregion

	#region Public Methods

	/// <summary>
	/// Serializes this instance to the specified <see cref="GenericSerialWriter"/>.
	/// </summary>
	/// <param name="writer">The <see cref="GenericSerialWriter"/> to write this instance's data to.</param>
	public void WriteTo(GenericSerialWriter writer)
	{
		if (writer == null)
			throw new ArgumentNullException(nameof(writer));
		// Only spawners indexed by cell are written. Preloaded ones are still in _stasisSpawners,
		// so they are saved too.
		var spawnersList = new List<StasisSpawner>(_stasisSpawners.Values.SelectMany(l => l));
		writer.WriteToPath("StasisSpawners", spawnersList, default, default, null);
	}

	/// <summary>
	/// Deserializes this instance from the data in the specified <see cref="GenericSerialReader"/>.
	/// </summary>
	/// <param name="reader">The <see cref="GenericSerialReader"/> to read this instance's data from.</param>
	/// <exception cref="ArgumentNullException"><paramref name="reader"/> is null.</exception>
	public void ReadFrom(GenericSerialReader reader)
	{
		if (reader == null)
			throw new ArgumentNullException(nameof(reader));
		if (reader.HasValueAt("StasisSpawners"))
		{
			var spawnersList = reader.ReadFromPath<List<StasisSpawner>>("StasisSpawners", default, null, null);
			// Each spawner goes through AddStasisSpawner, which rebuilds every table and reserves
			// an ID again if the saved one is taken.
			foreach (var spawner in spawnersList)
				AddStasisSpawner(spawner);
		}
	}

	/// <summary>
	/// Registers the specified <see cref="StasisSpawner"/> with this <see cref="SimStasisManager"/>,
	/// and adds it as a child of this <see cref="SimStasisManager"/>'s <see cref="SimRoot"/>.
	/// </summary>
	/// <param name="spawner">The <see cref="StasisSpawner"/> to be added.</param>
	/// <exception cref="ArgumentNullException"><paramref name="spawner"/> is null.</exception>
	public void AddStasisSpawner(StasisSpawner spawner)
	{
		if (spawner is null)
			throw new ArgumentNullException(nameof(spawner));
		// Keeps drawing random IDs until the ID is non-default and not used by a live object.
		// Spawn can then rely on the reserved ID.
		while(spawner.ReservedObjectID == default || !Sim.IsObjectIDAvailable(spawner.ReservedObjectID))
			spawner.ReservedObjectID = ObjectID.NewRandom(Sim.Rand);
		// Dictionary.Add throws if another spawner in stasis already holds this ID.
		_stasisSpawnersByID.Add(spawner.ReservedObjectID, spawner);
		var cell = GetCell(spawner.Location);
		if(!_stasisSpawners.TryGetValue(cell, out var list))
			_stasisSpawners.Add(cell, list = TempList<StasisSpawner>.Alloc());
		list.Add(spawner);
		if (spawner.SupportsPreloading)
		{
			// A spawner that is already preloaded, such as a ship that just entered stasis and
			// still holds its live Ship, skips the pending pre-loadable list.
			if (spawner.IsPreloaded)
			{
				_preloadedStasisSpawners.Add(spawner);
			}
			else
			{
				if(!_preLoadableStasisSpawners.TryGetValue(cell, out list))
					_preLoadableStasisSpawners.Add(cell, list = TempList<StasisSpawner>.Alloc());
				list.Add(spawner);
			}
		}
		if(spawner.EnableStasisUpdating)
			_updateableStasisSpawners.Add(spawner);
		if (spawner.Node is not null)
			spawner.Node.Parent = Sim;
		spawner.LocationChanged += OnStasisSpawnerLocationChanged;
		if (RegisteredSpawnerAdded is not null && _registeredSpawnerIDs.Contains(spawner.ReservedObjectID))
			RegisteredSpawnerAdded.Invoke(this, spawner);
	}

	/// <summary>
	/// Unregisters the specified <see cref="StasisSpawner"/> with this <see cref="SimStasisManager"/>,
	/// and removes it as a child of this <see cref="SimStasisManager"/>'s <see cref="SimRoot"/>.
	/// </summary>
	/// <param name="spawner">The <see cref="StasisSpawner"/> to be removed.</param>
	/// <exception cref="ArgumentNullException"><paramref name="spawner"/> is null.</exception>
	public void RemoveStasisSpawner(StasisSpawner spawner)
	{
		if (spawner is null)
			throw new ArgumentNullException(nameof(spawner));
		var cell = GetCell(spawner.Location);
		// A spawner not found in its cell's list is treated as not held, and the call returns
		// without changing anything. Its Location must not have changed since it was filed, unless
		// OnStasisSpawnerLocationChanged has moved it.
		if (!_stasisSpawners.TryGetValue(cell, out var cellList) || !cellList.Remove(spawner))
			return;
		if (cellList.Count == 0)
		{
			_stasisSpawners.Remove(cell);
			cellList.Dispose();
		}
		spawner.LocationChanged -= OnStasisSpawnerLocationChanged;
		if(spawner.EnableStasisUpdating)
			_updateableStasisSpawners.Remove(spawner);
		if (spawner.SupportsPreloading)
		{
			if (_preloadedStasisSpawners.Remove(spawner))
			{
				// The preloaded ship is disposed, because nothing will spawn it anymore.
				spawner.CancelPreload();
			}
			else
			{
				if(!_preLoadableStasisSpawners.TryGetValue(cell, out var preloadCellList) || !preloadCellList.Remove(spawner))
					throw new InvalidOperationException("The specified StasisSpawner supports preloading but was not in either the pre-loadable or preloaded lists.");
			}
		}
		if(spawner.ReservedObjectID != default)
			_stasisSpawnersByID.Remove(spawner.ReservedObjectID);
		if (spawner.Node is not null)
			spawner.Node.Parent = null;
		if (RegisteredSpawnerRemoved is not null && _registeredSpawnerIDs.Contains(spawner.ReservedObjectID))
			RegisteredSpawnerRemoved.Invoke(this, spawner);
	}

	/// <summary>
	/// Sets the specified ID to be subscribed to the <see cref="RegisteredSpawnerAdded"/> and
	/// <see cref="RegisteredSpawnerRemoved"/> events. Call <see cref="UnregisterSpawnerID"/>
	/// to unsubscribe.
	/// </summary>
	/// <param name="id">The <see cref="ObjectID"/> to register for the events.</param>
	public void RegisterSpawnerID(ObjectID id)
	{
		_registeredSpawnerIDs.Add(id);
	}

	/// <summary>
	/// Unregisters the specified ID for the <see cref="RegisteredSpawnerAdded"/> and
	/// <see cref="RegisteredSpawnerRemoved"/> events.
	/// </summary>
	/// <param name="id">The <see cref="ObjectID"/> to unregister.</param>
	public void UnregisterSpawnerID(ObjectID id)
	{
		_registeredSpawnerIDs.Remove(id);
	}

	/// <summary>
	/// Starts preloading stasis spawners near the specified world location.
	/// </summary>
	/// <param name="point">The world loc to preload around.</param>
	/// <returns>An <see cref="IDisposable"/> you should dispose once you no longer need to preload around this location.</returns>
	public IDisposable StartPreloadingNear(Vector2 point)
	{
		var stp = new TemporaryPreloadPoint(this, point);
		_temporaryPreloadPoints.Add(stp);
		return stp;
	}

	/// <summary>
	/// Temporarily prevents spawning at the specified world loc as if it were a root spawn
	/// point (the same area ships can live in), for the lifetime of the returned object.
	/// This will spawn the stasis manager immediately if it's not already spawned.
	/// </summary>
	/// <param name="point">The world loc to disable stasis spawning at, as if it were a root spawn point.</param>
	/// <returns>An <see cref="IDisposable"/> you should dispose once you no longer want to prevent stasis spawning at this point as a root spawn point.</returns>
	public IDisposable ForceSpawnsNear(Vector2 point)
	{
		var trl = new TemporaryRootLoc(this, point);
		_tempRootLocs.Add(trl);
		// Runs a pass right away so the area becomes live without waiting for the next update
		// interval.
		if (IsActive)
			UpdateStasis();
		return trl;
	}
	
	/// <inheritdoc/>
	public bool IsObjectIDInStasis(ObjectID id)
	{
		return _stasisSpawnersByID.ContainsKey(id);
	}

	/// <summary>
	/// Detects whether any stasis spawners lie within the specified shape, with an optional condition that must be fulfilled.
	/// </summary>
	/// <typeparam name="TShape">The type of the shape to test, which also must implement <see cref="IShapeMethods{T}"/>.</typeparam>
	/// <param name="area">The <typeparamref name="TShape"/> bounds to test for stasis spawners in.</param>
	/// <param name="condition">An optional condition predicate that must pass for the spawner to return true for.</param>
	/// <returns>true if any stasis spawners lie within the specified shape, and match the optional condition, else false.</returns>
	public bool DetHasSpawnersWithin<TShape>(TShape area, Predicate<StasisSpawner> condition = null)
		where TShape : IBounded2DShape, IShapeMethods<Vector2>
	{
		var rect = area.BoundingRect;
		var topLeftCell = GetCell(rect.TopLeftCorner);
		var bottomRightCell = GetCell(rect.BottomRightCorner);
		for (int cellY = topLeftCell.Y; cellY <= bottomRightCell.Y; cellY++)
		for (int cellX = topLeftCell.X; cellX <= bottomRightCell.X; cellX++)
		{
			var cell = new IntVector2(cellX, cellY);
			if (_stasisSpawners.TryGetValue(cell, out var spawnersList))
			{
				for (int i = 0; i < spawnersList.Count; i++)
				{
					var pt = spawnersList[i].Location;
					if (area.Contains(pt))
					{
						if (condition is null || condition(spawnersList[i]))
							return true;
					}
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Determines whether a stasis spawner in the specified location would spawn ships
	/// into stasis currently, given the existing root spawn points.
	/// </summary>
	/// <param name="loc">The world location of the stasis spawner.</param>
	/// <returns>True if the spawner would spawn ships into stasis, otherwise false.</returns>
	public bool ShouldSpawnIntoStasis(Vector2 loc)
	{
		var squaredLiveRange = Rules.StasisLiveRange.Squared();
		for (int i = 0; i < _rootLocs.Count; i++)
		{
			var rootLoc = _rootLocs[i];
			if (loc.DistanceSquaredTo(rootLoc) < squaredLiveRange)
				return false;
		}
		return true;
	}

	/// <inheritdoc/>
	public IEnumerator<StasisSpawner> GetEnumerator()
	{
		return _stasisSpawnersByID.Values.GetEnumerator();
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return _stasisSpawnersByID.Values.GetEnumerator();
	}

	#endregion

	#region Event Handling

	/// <summary>
	/// Called when the activity of this SimComponent is activated
	/// </summary>
	protected sealed override void OnComponentActivated()
	{
		// load all nuggets
		foreach(var n in Sim.Nuggets)
			OnNuggetAdded(null, n);
		// then watch for new nuggets
		Sim.Nuggets.NuggetAdded += OnNuggetAdded;
		// and removed nuggets
		Sim.Nuggets.NuggetRemoved += OnNuggetRemoved;
	}

	/// <summary>
	/// Called when the component is deactivated.
	/// </summary>
	protected override void OnComponentDeactivated()
	{
		Sim.Nuggets.NuggetAdded -= OnNuggetAdded;
		Sim.Nuggets.NuggetRemoved -= OnNuggetRemoved;
		_nuggetsByCell.Clear();
	}
	
	/// <inheritdoc />
	protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		_timeUntilNextUpdate -= fixedUpdater.Interval;
		if (_timeUntilNextUpdate <= Time.Zero)
		{
			UpdateStasis();
			// The overshoot is carried into the next interval, clamped at zero, so a long frame
			// does not cause a burst of catch-up passes.
			_timeUntilNextUpdate = (Time)Mathx.Max((double)(_timeUntilNextUpdate + Rules.StasisUpdateInterval), 0d);
		}
	}

	/// <summary>
	/// Runs one stasis pass, and the order of steps matters. Updateable spawners tick first. Then
	/// root locs are gathered from temporary root locs and Root-mode ships, which builds the live
	/// set, and Normal ships outside it are queued. Queued ships and outlying nuggets go into
	/// stasis, live cells spawn their spawners, preloads outside preloadable cells are cancelled,
	/// and new preloads start.
	/// </summary>
	private void UpdateStasis()
	{
		Sim.Nebulas.StasisPathfindsThisTick = 0;
		for(int i = 0; i < _updateableStasisSpawners.Count; i++)
			_updateableStasisSpawners[i].StasisUpdate(Sim, Rules.StasisUpdateInterval);
		using var liveCells = TempHashSet<IntVector2>.Alloc();
		TempDictionary<IntVector2, TempList<Ship>> shipsToStasis = null;
		using var preloadableCells = TempHashSet<IntVector2>.Alloc();
		// Root locs are rebuilt from scratch on every pass, so a disposed TemporaryRootLoc or a
		// ship that stopped being Root stops keeping cells live on the next pass.
		_rootLocs.Clear();
		for (int i = 0; i < _tempRootLocs.Count; i++)
			AddRootLoc(_tempRootLocs[i].WorldLoc);
		for (int i = 0; i < Sim.Ships.Count; i++)
		{
			var ship = Sim.Ships[i];
			var mode = Sim.Mode.GetShipStasisMode(ship);
			switch (mode)
			{
				case StasisMode.Exempt:
					break;
				case StasisMode.Normal:
				{
					// A Normal ship is queued against what is live so far. A Root ship later in
					// the list can still make its cell live, and AddRootLoc then drops that cell's
					// queue. Without that step the result would depend on ship order.
					var cell = GetCell(ship);
					if (!liveCells.Contains(cell))
					{
						shipsToStasis ??= TempDictionary<IntVector2, TempList<Ship>>.Alloc();
						if (!shipsToStasis.TryGetValue(cell, out var list))
							shipsToStasis.Add(cell, list = TempList<Ship>.Alloc());
						list.Add(ship);
					}
					break;
				}
				case StasisMode.Root:
				{
					AddRootLoc(ship.DetWorldCenter);
					break;
				}
				default:
					throw new Exception("Unknown StasisMode.");
			}
		}
		for (int i = 0; i < _temporaryPreloadPoints.Count; i++)
			preloadableCells.Add(GetCell(_temporaryPreloadPoints[i].WorldLoc));
		// Spawn ships into stasis.
		if (shipsToStasis != null)
		{
			foreach (var (cell, list) in shipsToStasis)
			{
				foreach (var s in list)
				{
					// A ship only leaves the sim when OnEnteringStasis agrees. If it refuses, it
					// stays live and is queued again on later passes.
					if (s.OnEnteringStasis())
					{
						Sim.Ships.Remove(s, dispose: false, handleLostShip: false);
						AddStasisSpawner(new SerializedStasisShip(s, Sim));
					}
				}
				list.Dispose();
			}
			shipsToStasis.Dispose();
		}
		// Unload outlying nuggets.
		if(_nuggetsByCell.Count > 0)
		{
			// While this flag is set, OnNuggetRemoved does nothing. RemoveNugget raises that
			// handler, and it would otherwise change the list and the dictionary while they are
			// being iterated here.
			_addingNuggetsToStasis = true;
			TempList<IntVector2> emptyCells = null;
			foreach(var (cell, list) in _nuggetsByCell)
			{
				if (!liveCells.Contains(cell))
				{
					// Unload the latest items in the list first.
					var rangeToRemove = Mathx.Min(list.Count, 100);
					var startIndex = list.Count - rangeToRemove;
					
					for(int j = startIndex; j < list.Count; j++)
					{
						var n = list[j];
						Sim.Nuggets.RemoveNugget(n);
						AddStasisSpawner(new StasisNugget(n));
					}
					// The slice stashed above is dropped here in one step. OnNuggetRemoved skipped
					// these nuggets because of the flag.
					list.RemoveRange(startIndex, rangeToRemove);
					if (list.Count == 0)
					{
						emptyCells ??= TempList<IntVector2>.Alloc();
						emptyCells.Add(cell);
					}
				}
			}
			_addingNuggetsToStasis = false;

			// Empty cells are collected and removed after the loop, because a SortedDictionary
			// cannot be changed while it is being enumerated.
			if (emptyCells is not null)
			{
				foreach(var cell in emptyCells)
					_nuggetsByCell.Remove(cell);
				emptyCells.Dispose();
			}
		}
		// For all cells that should be live, check each spawner in the cell.
		foreach (var liveCell in liveCells)
		{
			if (_stasisSpawners.TryGetValue(liveCell, out var cellList))
			{
				TempList<StasisSpawner> toSpawn = null;
				for (int i = 0; i < cellList.Count; i++)
				{
					var ss = cellList[i];
					// Spawners without precise range spawn as soon as their cell is live, which is
					// anywhere in the 3x3 block around a root. The others also have to be within
					// StasisLiveRange of some root loc.
					if(ss.UsePreciseSpawnRange == false || ShouldSpawnObjectHere(ss.Location, Rules.StasisLiveRange))
					{
						toSpawn ??= TempList<StasisSpawner>.Alloc();
						toSpawn.Add(ss);
					}
				}

				if(toSpawn is not null)
				{
					// Spawning follows SpawnSortOrder, so spawners that need others in the sim
					// first can be given a lower order.
					toSpawn.Sort((s1, s2) => s1.SpawnSortOrder.CompareTo(s2.SpawnSortOrder));
					for (int i = 0; i < toSpawn.Count; i++)
					{
						var ss = toSpawn[i];
						// The ID comes out of the lookup before Spawn. A ship or nugget added with
						// its ReservedObjectID then no longer shows as in stasis.
						_stasisSpawnersByID.Remove(ss.ReservedObjectID);
						ss.Spawn(Sim);
						cellList.Remove(ss);
						_preloadedStasisSpawners.Remove(ss);
						if(ss.EnableStasisUpdating)
							_updateableStasisSpawners.Remove(ss);
						if (ss.Node is not null)
							ss.Node.Parent = null;
						ss.LocationChanged -= OnStasisSpawnerLocationChanged;
						// The removed event fires after the spawner has left every table, so
						// handlers see the manager already without it.
						if(RegisteredSpawnerRemoved is not null && _registeredSpawnerIDs.Contains(ss.ReservedObjectID))
							RegisteredSpawnerRemoved.Invoke(this, ss);
					}
					toSpawn.Dispose();
					if (cellList.Count == 0)
					{
						cellList.Dispose();
						_stasisSpawners.Remove(liveCell);
					}
				}
			}
			// A pre-loadable spawner that is already within live range is dropped from the pending
			// list and never preloaded. It will spawn directly from the main table.
			if (_preLoadableStasisSpawners.TryGetValue(liveCell, out cellList))
			{
				// Avoid loading anything that would have spawned here already.
				for (int i = cellList.Count - 1; i >= 0; i--)
				{
					var ss = cellList[i];
					if (ShouldSpawnObjectHere(ss.Location, Rules.StasisLiveRange))
						cellList.RemoveAt(i);
				}
				if (cellList.Count == 0)
				{
					cellList.Dispose();
					_preLoadableStasisSpawners.Remove(liveCell);
				}
			}
		}
		// Unload outlying preloaded things.
		if(_preloadedStasisSpawners.Count > 0)
		{
			TempList<StasisSpawner> unPreload = null;
			foreach (var ss in _preloadedStasisSpawners)
			{
				var cell = GetCell(ss.Location);
				// Preloaded spawners whose cell has left the preloadable set go back to the
				// pending pre-loadable lists and have their loaded ship discarded.
				if (!preloadableCells.Contains(cell))
				{
					ss.CancelPreload();
					unPreload ??= TempList<StasisSpawner>.Alloc();
					unPreload.Add(ss);
					if (!_preLoadableStasisSpawners.TryGetValue(cell, out var list))
						_preLoadableStasisSpawners.Add(cell, list = TempList<StasisSpawner>.Alloc());
					list.Add(ss);
				}
			}
			if (unPreload != null)
			{
				foreach(var ss in unPreload)
					_preloadedStasisSpawners.Remove(ss);
				unPreload.Dispose();
			}
		}
		// Preload preloadable things.
		foreach (var preloadableCell in preloadableCells)
		{
			if(_preLoadableStasisSpawners.TryGetValue(preloadableCell, out var cellList))
			{
				// The loop runs backwards so RemoveAt does not shift entries that have not been
				// visited yet.
				for (int i = cellList.Count - 1; i >= 0; i--)
				{
					var ss = cellList[i];
					if (ShouldPreloadObjectHere(ss.Location, Rules.StasisPreloadRange))
					{
						ss.Preload(Sim);
						cellList.RemoveAt(i);
						_preloadedStasisSpawners.Add(ss);
					}
				}
				if (cellList.Count == 0)
				{
					cellList.Dispose();
					_preLoadableStasisSpawners.Remove(preloadableCell);
				}
			}
		}

		#region Local Functions

		// Marks the 3x3 block of cells around the root as live and the 5x5 block as preloadable.
		// With loc (250, 40) and cell size 100, cell (2, 0) makes x 1..3, y -1..1 live and x 0..4,
		// y -2..2 preloadable.
		void AddRootLoc(Vector2 rootLoc)
		{
			_rootLocs.Add(rootLoc);
			var c2 = GetCell(rootLoc);
			for (int cy = c2.Y - 2; cy <= c2.Y + 2; cy++)
			for (int cx = c2.X - 2; cx <= c2.X + 2; cx++)
			{
				var c = new IntVector2(cx, cy);
				if (Mathx.Abs(c.X - c2.X) <= 1 && Mathx.Abs(c.Y - c2.Y) <= 1)
				{
					// Add returns true only the first time, so a cell's stasis queue is dropped at
					// most once however many roots cover it.
					if (liveCells.Add(c))
					{
						// If we just added it to the live cell set, don't send
						// the ships in it into stasis.
						if (shipsToStasis is not null)
						{
							if (shipsToStasis.Remove(c, out var toRemove))
								toRemove.Dispose();
						}
					}
				}
				preloadableCells.Add(c);
			}
		}

		bool ShouldSpawnObjectHere(Vector2 loc, float range)
		{
			for (int i = 0; i < _rootLocs.Count; i++)
			{
				var rootLoc = _rootLocs[i];
				if (loc.DistanceSquaredTo(rootLoc) < range.Squared())
					return true;
			}
			return false;
		}

		// Temporary preload points count here but not in ShouldSpawnObjectHere. They can bring
		// spawners up to the preloaded state but never spawn them.
		bool ShouldPreloadObjectHere(Vector2 loc, float range)
		{
			var sqrPreloadRange = range.Squared();
			for (int i = 0; i < _rootLocs.Count; i++)
			{
				var rootLoc = _rootLocs[i];
				if (loc.DistanceSquaredTo(rootLoc) < sqrPreloadRange)
					return true;
			}
			for (int i = 0; i < _temporaryPreloadPoints.Count; i++)
			{
				var tp = _temporaryPreloadPoints[i].WorldLoc;
				if (loc.DistanceSquaredTo(tp) < sqrPreloadRange)
					return true;
			}
			return false;
		}

		#endregion
	}

	#endregion

	#region StasisNugget class

	// Set while nuggets are being moved into stasis, so that their removal
	// doesn't update the per-cell dictionary while it is being iterated.
	private bool _addingNuggetsToStasis = false;
	/// <summary>
	/// Called when a nugget is added to this stasis manager's SimRoot.
	/// </summary>
	/// <param name="sender">The sender.</param>
	/// <param name="n">The nugget object.</param>
	private void OnNuggetAdded(object sender, Nugget n)
	{
		var cell = GetCell(n);
		if (!_nuggetsByCell.TryGetValue(cell, out var list))
			_nuggetsByCell.Add(cell, list = new List<Nugget>());
		list.Add(n);
	}
	/// <summary>
	/// Files a nugget that moved under the cell of its new location.
	/// </summary>
	void Nugget.ISimStasisManagerMembers.OnNuggetMoving(Nugget n, Vector2 oldLoc, Vector2 newLoc)
	{
		var oldCell = GetCell(oldLoc);
		var newCell = GetCell(newLoc);
		if (oldCell == newCell || !_nuggetsByCell.TryGetValue(oldCell, out var oldList) || !oldList.Remove(n))
			return;
		if (oldList.Count == 0)
			_nuggetsByCell.Remove(oldCell);
		if (!_nuggetsByCell.TryGetValue(newCell, out var newList))
			_nuggetsByCell.Add(newCell, newList = new List<Nugget>());
		newList.Add(n);
	}

	/// <summary>
	/// Files a spawner that moved under the cell of its new location, with the pre-loadable
	/// spawners of that cell too while it is not preloaded.
	/// </summary>
	private void OnStasisSpawnerLocationChanged(StasisSpawner spawner, Vector2 oldLoc, Vector2 newLoc)
	{
		var oldCell = GetCell(oldLoc);
		var newCell = GetCell(newLoc);
		if (oldCell == newCell)
			return;

		MoveBetweenCells(_stasisSpawners, spawner, oldCell, newCell, disposeEmpty: true);
		if (spawner.SupportsPreloading && !_preloadedStasisSpawners.Contains(spawner))
			MoveBetweenCells(_preLoadableStasisSpawners, spawner, oldCell, newCell, disposeEmpty: false);
	}

	private static void MoveBetweenCells(Dictionary<IntVector2, TempList<StasisSpawner>> cells, StasisSpawner spawner,
		IntVector2 from, IntVector2 to, bool disposeEmpty)
	{
		if (!cells.TryGetValue(from, out var fromList) || !fromList.Remove(spawner))
			return;
		if (disposeEmpty && fromList.Count == 0)
		{
			cells.Remove(from);
			fromList.Dispose();
		}
		if (!cells.TryGetValue(to, out var toList))
			cells.Add(to, toList = TempList<StasisSpawner>.Alloc());
		toList.Add(spawner);
	}

	/// <summary>
	/// Called when a nugget is removed from this stasis manager's SimRoot.
	/// </summary>
	/// <param name="sender">The sender.</param>
	/// <param name="n">The nugget object.</param>
	private void OnNuggetRemoved(object sender, Nugget n)
	{
		if (_addingNuggetsToStasis)
			// We don't need to account for nuggets that are being unloaded as we iterate through,
			// as they will be iterated through and removed by the loop anyway.
			return;
		var cell = GetCell(n);
		// The indexer throws if the cell is missing. This relies on the nugget's location being
		// the same as when it was added.
		var list = _nuggetsByCell[cell];
		var removed = list.Remove(n);
		Debug.Assert(removed);
		if (list.Count == 0)
			_nuggetsByCell.Remove(cell);
	}
	/// <summary>
	/// A nugget is stored only as its resource type, quantity, location, direction and ID. It comes
	/// back with default flags and no velocity or spin.
	/// </summary>
	private class StasisNugget : StasisSpawner
	{
		[Serialize] private readonly ID<ResourceRules> _resourceType;
		[Serialize] private readonly int _quantity;

		public override bool UsePreciseSpawnRange => false;

		public StasisNugget(Nugget n) : base(n.DetWorldLocation)
		{
			Direction = n.Rotation;
			ReservedObjectID = n.UniqueID;
			_resourceType = n.ResourceType;
			_quantity = n.Quantity;
		}

		/// <inheritdoc />
		public override void Spawn(SimRoot sim)
		{
			var n = new Nugget(_resourceType, _quantity, Location, Direction, default(NuggetFlags), default(Vector2), default(Angle), ReservedObjectID);
			sim.Nuggets.AddNugget(n);
		}
	}

	#endregion

	#region SerializedStasisShip class

	/// <summary>
	/// A <see cref="StasisSpawner"/> for ships that performs its spawn logic by spawning the specified
	/// serialized ship data.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[TrackMultipleReferences]
	public class SerializedStasisShip : StasisSpawner, IDisposable
	{
		#region Serialized Fields

		[Serialize(Optional = true)] private readonly string _shipName;
		[Serialize(Optional = true)] private readonly int? _shipTier;
		[Serialize(Optional = true)] private readonly int _shipFame;
		[Serialize(Optional = true)] private readonly int _shipMaxFame;
		[Serialize(Optional = true)] private int _shipAllegiance = -1;

		#endregion

		private Task<byte[]> _asyncShipDataTask;
		private Task<Ship> _asyncSpawnTask;
		[Serialize] public byte[] ShipData
		{
			// Blocks until the background serialization finishes when the data is read, for
			// example when saving or loading.
			get => _asyncShipDataTask.Result;
			private set => _asyncShipDataTask = Task.FromResult(value);
		}
		private List<AIStasisModule> _stasisModules;
		
		public override string ObjectName => _shipName;
		public override int? ObjectTier => _shipTier;
		public override int ObjectFame => _shipFame;
		public override int ObjectMaxFame => _shipMaxFame;
		public override int ObjectAllegiance
		{
			get => _shipAllegiance;
			set => _shipAllegiance = value;
		}
		public sealed override bool SupportsPreloading => true;
		public sealed override bool IsPreloaded => _asyncSpawnTask is not null;

		[Serialize(Optional = true, OverrideSerializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer),
			OverrideDeserializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer))]
		public AIParameters AIParameters { get; set; }
		private ID<ShipAIRules>? p_ai;

		[Serialize(Optional = true)]
		public ID<ShipAIRules>? AI
		{
			get => p_ai;
			set
			{
				if (p_ai != value)
				{
					// Changing the AI clears the old modules. The new ones are built from the
					// current AIParameters, so AIParameters has to be set first if it is meant to
					// take effect.
					_stasisModules?.Clear();
					p_ai = value;
					if (p_ai is { } aiID)
					{
						var aiRule = GameApp.Rules.ShipAIs[aiID];
						if (aiRule.StasisModules.Count > 0)
						{
							_stasisModules ??= new List<AIStasisModule>(aiRule.StasisModules.Count);
							for (int i = 0; i < aiRule.StasisModules.Count; i++)
							{
								var stasisModule = aiRule.StasisModules[i].CreateModule(AIParameters);
								_stasisModules.Add(stasisModule);
							}
						}
					}
				}
			}
		}
		
		public override bool EnableStasisUpdating => _stasisModules?.Count > 0;
		public override bool UsePreciseSpawnRange => true;
		public HashSet<ID<SimObjectSpawner>> Tags { get; set; }
		public SerializedStasisShip(Ship ship, SimRoot sim)
			: base(ship.DetWorldCenter)
		{
			// The live ship is kept as the preload result. Spawning again before the next unload
			// reuses it without serializing or deserializing.
			_asyncSpawnTask = Task.FromResult(ship);
			ReservedObjectID = ship.UniqueID;
			_shipName = ship.Metadata.PlainShipName;
			_shipAllegiance = ship.Metadata.PlayerIndex;
			Tags = ship.Tags is not null ? new HashSet<ID<SimObjectSpawner>>(ship.Tags) : null;
			ObjectAllegiance = ship.Metadata.PlayerIndex;
			if (ship.SpecialStasisHandler is StasisShipSpawner.StasisHandler stasisHandler)
				_shipTier = GameApp.Rules.BuiltinShips[stasisHandler.OriginalSpawner.ShipID].Tier;
			if (sim.Mode is CareerSimModeManager careerMode)
				careerMode.GetShipFameInfo(ship, out _shipFame, out _shipMaxFame, applyDifficultyScaling: false);
			if (ship.AI is not null)
			{
				AIParameters = ship.AI.Parameters;
				AI = ship.AI.Rules.ID;
			}
			if (_stasisModules is not null)
			{
				var hasIncomingChange = false;
				// Modules are visited last to first. Each module receives whether any later module
				// reported an incoming change.
				for (int i = _stasisModules.Count - 1; i >= 0; i--)
					hasIncomingChange = _stasisModules[i].OnEnteringStasis(ship, this, sim, hasIncomingChange) | hasIncomingChange;
			}

			// Compresses the ship on a worker thread. The lock on the ship is also taken by Spawn,
			// so the two do not run at the same time. If the ship is back in a sim by then, an
			// empty array is stored instead of the data.
			_asyncShipDataTask = Task.Run(() =>
			{
				lock (ship)
				{
					if (ship.Sim is not null)
						return Array.Empty<byte>();
					var node = new OBNode();
					App.ObjectBitsSerializer.Write(node, ship);
					using var ms = new MemoryStream();
					using (var cs = new GZipStream(ms, CompressionLevel.Fastest))
						node.WriteTo(cs);
					var data = ms.ToArray();
					return data;
				}
			});
		}

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			_shipTier.GetValueOrDefault(int.MinValue).GetIntegrityHash(iHash);
			_shipFame.GetIntegrityHash(iHash);
			_shipMaxFame.GetIntegrityHash(iHash);
			_shipAllegiance.GetIntegrityHash(iHash);
		}
		
		[GenericConstructor]
		protected SerializedStasisShip(GenericSerialReader reader) : base(reader)
		{
			// We need to read the StasisModules data after StasisModules is created.
			if (_stasisModules is not null)
			{
				var idx = new Dictionary<Type, int>();
				foreach (var module in _stasisModules)
				{
					var moduleType = module.GetType();
					idx.TryGetValue(moduleType, out var count);
					// Modules of the same type are keyed by type name plus a running index, so two
					// modules of one type get Name_0 and Name_1. WriteTo must use the same order
					// and keys.
					var writerPath = $"{moduleType.Name}_{count}";
					if (reader.HasValueAt(writerPath))
						module.ReadFrom(reader.GetReaderAtPath(writerPath));
					idx[moduleType] = count + 1;
				}
			}
		}

		/// <inheritdoc />
		public void Dispose()
		{
			if (_asyncSpawnTask is not null)
				CancelPreload();
		}

		/// <inheritdoc />
		public sealed override void Preload(SimRoot sim)
		{
			_asyncSpawnTask = sim.Game.SingleThreadTaskQueue.Run(_ => LoadShip(sim));
		}

		/// <inheritdoc />
		public override async void CancelPreload()
		{
			var spawnTask = _asyncSpawnTask;
			_asyncSpawnTask = null;
			var ship = await spawnTask;
			// The background serialization reads the ship, so it has to finish before disposal.
			await Task.WhenAny(_asyncShipDataTask);
			ship?.Dispose();
		}

		/// <inheritdoc />
		public override void Spawn(SimRoot sim)
		{
			// Uses the preloaded ship when there is one, and otherwise loads synchronously. If the
			// load fails, null comes back and nothing is spawned.
			var ship = _asyncSpawnTask?.Result ?? LoadShip(sim);
			if (ship is not null)
			{
				lock (ship)
				{
					_asyncSpawnTask = null;
					ship.WorldRotation = Direction - ship.FlightDirection;
					ship.WorldCenter = Location;
					ship.Tags = Tags is not null ? new HashSet<ID<SimObjectSpawner>>(Tags) : null;
					sim.Ships.Add(ship);
					ship.Metadata.PlayerIndex = ObjectAllegiance;
					if (_stasisModules is not null)
					{
						var hasIncomingChange = false;
						for (int i = _stasisModules.Count - 1; i >= 0; i--)
							hasIncomingChange = _stasisModules[i].OnLeavingStasis(ship, this, hasIncomingChange) | hasIncomingChange;
					}
				}

			}
		}

		/// <inheritdoc />
		public override void StasisUpdate(SimRoot sim, Time interval)
		{
			// Modules are visited last to first, and the first one that returns true stops the
			// rest.
			for (int i = _stasisModules.Count - 1; i >= 0; i--)
			{
				if(_stasisModules[i].StasisUpdate(sim, this, AIParameters, interval))
					break;
			}
		}

		/// <inheritdoc />
		public override void WriteTo(GenericSerialWriter writer)
		{
			base.WriteTo(writer);
			
			if (_stasisModules is not null)
			{
				var idx = new Dictionary<Type, int>();
				foreach (var module in _stasisModules)
				{
					var moduleType = module.GetType();
					idx.TryGetValue(moduleType, out var count);
					var writerPath = $"{moduleType.Name}_{count}";
					module.WriteTo(writer.GetWriterAtPath(writerPath));
					idx[moduleType] = count + 1;
				}
			}
		}

		private Ship LoadShip(SimRoot sim)
		{
			try
			{
				// Failures are logged and turn into null. This covers the empty array stored when
				// the ship was back in a sim.
				using var ms = new MemoryStream(ShipData);
				using var ds = ms.DecompressGzip();
				var node = new OBNode(ds, false);
				using var _ = SerialState.BeginOperation();
				SerialState.CurrentOperation.SetCustomObject(sim);
				return App.ObjectBitsSerializer.Read<Ship>(node);
			}
			catch (Exception ex)
			{
				Logger.LogError(ex.ToString());
				return null;
			}
		}
	}

	#endregion
	// Earlier stasis nugget implementation that stores the whole serialized nugget.
	[ReflectiveSerialization(Explicit = true)]
	[TrackMultipleReferences]
	[Obsolete]
	private class SerializedStasisNugget : StasisSpawner
	{
		[Serialize] private readonly byte[] _nuggetData;
		public override bool UsePreciseSpawnRange => false;

		public SerializedStasisNugget(Nugget n) : base(n.DetWorldLocation)
		{
			ReservedObjectID = n.UniqueID;
			var node = new OBNode();
			App.ObjectBitsSerializer.Write(node, n);
			using var ms = new MemoryStream();
			node.WriteTo(ms);
			_nuggetData = ms.ToArray();
		}

		/// <inheritdoc />
		public override void Spawn(SimRoot sim)
		{
			using var ms = new MemoryStream(_nuggetData);
			var node = new OBNode(ms, false);
			var n = App.ObjectBitsSerializer.Read<Nugget>(node);
			sim.Nuggets.AddNugget(n);
		}
	}
	
	#region TemporaryPreloadPoint class

	private class TemporaryPreloadPoint : IDisposable
	{
		private readonly SimStasisManager _stasis;
		public Vector2 WorldLoc { get; }

		public TemporaryPreloadPoint(SimStasisManager stasis, Vector2 worldLoc)
		{
			if (stasis is null)
				throw new ArgumentNullException(nameof(stasis));
			_stasis = stasis;
			WorldLoc = worldLoc;
		}

		/// <inheritdoc />
		public void Dispose()
		{
			// Disposing only stops future preloading. Spawners that are already preloaded are
			// unloaded on the next pass.
			_stasis._temporaryPreloadPoints.Remove(this);
		}
	}
	
	#endregion
	
	#region TemporaryRootLoc class
	
	private class TemporaryRootLoc : IDisposable
	{
		private readonly SimStasisManager _stasis;
		public Vector2 WorldLoc { get; }

		public TemporaryRootLoc(SimStasisManager stasis, Vector2 worldLoc)
		{
			if (stasis is null)
				throw new ArgumentNullException(nameof(stasis));
			_stasis = stasis;
			WorldLoc = worldLoc;
		}

		/// <inheritdoc />
		public void Dispose()
		{
			_stasis._tempRootLocs.Remove(this);
		}
	}

	#endregion
	
	#region Cell Calculation
	
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private IntVector2 GetCell(Ship ship) => GetCell(ship.DetWorldCenter);
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private IntVector2 GetCell(Nugget n) => GetCell(n.DetWorldLocation);
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private IntVector2 GetCell(Vector2 loc)
	{
		var z = Rules.StasisCellSize;
		// Floor keeps negative coordinates in the right cell. With a cell size of 100, x = -1
		// falls in cell -1, not 0.
		var r = new IntVector2((int)Mathx.Floor(loc.X / z), (int)Mathx.Floor(loc.Y / z));
		return r;
	}
		
	#endregion
}
