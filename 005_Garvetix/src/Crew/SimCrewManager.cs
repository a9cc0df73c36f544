/*
 * Tracks every registered crew soul and the crew currently floating in space, and drives their
 * fixed-tick updates, spatial queries, drawing, saving and integrity hashing. Souls are looked up
 * by ID and get their sources refreshed round-robin, a few per tick. Space crew sit in _inSpace,
 * which is sorted by NextUpdateAt as a ring starting at _nextCrewToUpdate; each tick advances
 * CrewTime, takes the crew whose time has come, pushes their time on by one unit and runs their
 * jobs and destination updates, while every space crew gets its general update. A separate
 * crew-tree tick keeps a spatial tree in step for deterministic shape queries. Crew queued during
 * culling are drawn and then dequeued in the render pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Simulation;
using Halfling;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Geometry.Containers2D;
using Halfling.Performance;
using Halfling.Serialization.Generic;

namespace Garvetix.Crew {
	internal class SimCrewManager : Simulation.SimComponent, SpaceCrew.ISimCrewManagerMembers {
		#region Public Classes
		/// <summary>
		/// Members the manager calls through a cast on each soul: ID assignment on registration,
		/// the job step run when a crew is due, and the register/unregister callbacks.
		/// </summary>
		public interface ICrewSoulMembers {
			ObjectID UniqueID { get; set; }
			void UpdateJob(Halfling.Random.Rand rand);
			void OnRegistered(SimRoot sim);
			void OnUnregistered(SimRoot sim);
		}
		/// <summary>
		/// Members the manager calls through a cast on each space crew: its scheduled update time
		/// in CrewTime units, drawing and jet updates in the render pass, and the serial and
		/// parallel per-tick steps.
		/// </summary>
		public interface ISpaceCrewMembers {
			double NextUpdateAt { get; set; }
			void Draw();
			void UpdateJets();
			void UpdateDestinationAsync();
			void Update();
			void UpdateAsync();
		}
		#endregion

		#region Public Properties
		public CrewRules Rules { get { return GameApp.Rules.Crew; } }
		public HomelessJob HomelessJob { get; private set; }
		public RefillO2Job RefillO2Job { get; private set; }
		/// <summary>
		/// Returns null when no soul with that ID is registered, because TryGetValue leaves the out
		/// value at its default.
		/// </summary>
		public CrewSoul this[ObjectID id] {
			get {
				CrewSoul c_soul;
				_soulsByID.TryGetValue(id, out c_soul);
				return c_soul;
			}
		}
		/// <summary>
		/// The list is in rotated update order, not insertion order; the earliest due crew is at
		/// _nextCrewToUpdate, not at index 0.
		/// </summary>
		public IReadOnlyList<SpaceCrew> InSpace { get { return _inSpace; } }
		/// <summary>
		/// Counts crew update cycles: each crew is due once per unit, so it advances
		/// CrewUpdatesPerSecond units per simulated second.
		/// </summary>
		public double CrewTime { get; private set; } = 0f;
		/// <summary>
		/// Adds TValue times one tick's worth of crew time, the same increment FixedUpdateSpaceCrew
		/// adds. With Interval 1/60 and 3 updates per second a tick adds 0.05, so TValue 0.5 gives
		/// CrewTime + 0.025.
		/// </summary>
		public double InterpolatedCrewTime => CrewTime + Sim.FixedUpdater.TValue * (float) Sim.FixedUpdater.Interval * Rules.CrewUpdatesPerSecond;
		#endregion

		#region Public Events
		public event EventHandler<SpaceCrew> AddingSpaceCrew;
		public event EventHandler<SpaceCrew> AddedSpaceCrew;
		public event EventHandler<SpaceCrew> RemovingSpaceCrew;
		public event EventHandler<SpaceCrew> RemovedSpaceCrew;
		#endregion

		#region Private Fields
		private readonly Dictionary<ObjectID, CrewSoul> _soulsByID = new Dictionary<ObjectID, CrewSoul>();
		/// <summary>
		/// Parallel to _soulsByID, giving RefreshCrewSources a stable index order to walk
		/// round-robin.
		/// </summary>
		private readonly List<CrewSoul> _allSouls = new List<CrewSoul>();
		private readonly List<SpaceCrew> _inSpace = new List<SpaceCrew>();
		/// <summary>
		/// Filled through QueueRender between draws and emptied at the end of each Draw.
		/// </summary>
		private readonly List<SpaceCrew> _renderQueue = new List<SpaceCrew>();
		private readonly GeoTree<SpaceCrew, Circle> _crewTree = new GeoTree<SpaceCrew, Circle>(){ BoundsInflate = 10f };
		/// <summary>
		/// Maps each space crew to the key AddGetKey returned, which Move and Remove need; entries
		/// are added and dropped together with _inSpace.
		/// </summary>
		private readonly Dictionary<SpaceCrew, int> _crewTreeKeys = new Dictionary<SpaceCrew, int>();

		/// <summary>
		/// Index into _inSpace of the earliest due crew. Entries from here to the end have not yet
		/// been advanced this cycle; entries before it already have, and so hold later times.
		/// </summary>
		private int _nextCrewToUpdate = 0;
		/// <summary>
		/// Index into _allSouls of the next soul whose source is refreshed.
		/// </summary>
		private int _nextSourceRefresh = 0;
		#endregion

		#region Public Constructors
		public SimCrewManager(SimRoot sim)
			: base(sim) {

			FixedUpdateBucket = FixedUpdateBuckets.Crew;
			RenderBucket = RenderBuckets.Crew;
			RenderLayer = RenderLayers.Junk;

			this.HomelessJob = new HomelessJob(sim);
			RefillO2Job = new RefillO2Job(sim);

			sim.Components.Add(this);
			// The crew tree gets its own bucket through a proxy, so the tree is moved at that
			// bucket's point in the tick rather than inside FixedUpdateSpaceCrew.
			sim.Components.Add(new CustomFixedUpdateProxy(FixedUpdateBuckets.CrewTree, UpdateCrewTree, null));
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Hashes counts, CrewTime, both cursors and each space crew in list order, so two
		/// simulations that differ in crew numbers, timing or update order produce different
		/// hashes.
		/// </summary>
		public void GetIntegrityHash(IntegrityHash iHash) {
			_soulsByID.Count.GetIntegrityHash(iHash);
			CrewTime.GetIntegrityHash(iHash);
			_nextCrewToUpdate.GetIntegrityHash(iHash);
			_nextSourceRefresh.GetIntegrityHash(iHash);
			_inSpace.Count.GetIntegrityHash(iHash);
			for (int i = 0; i < _inSpace.Count; i++) {
				_inSpace[i].GetIntegrityHash(iHash);
			}
		}
		public void WriteTo(GenericSerialWriter writer) {
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));

			// Sorting by UniqueID makes the written order independent of how the ring happens to
			// be rotated.
			List<CrewSoul> souls_in_space = new List<CrewSoul>(_inSpace.Select(c => c.Soul));
			souls_in_space.Sort((CrewSoul c1, CrewSoul c2) => c1.UniqueID.CompareTo(c2.UniqueID));
			writer.WriteToPath(nameof(InSpace), souls_in_space, 0, null, null);

			HomelessJob.WriteTo(writer.GetWriterAtPath(nameof(HomelessJob)));
			RefillO2Job.WriteTo(writer.GetWriterAtPath(nameof(RefillO2Job)));
		}
		public void ReadFrom(GenericSerialReader reader) {
			if (reader == null) throw new ArgumentNullException(nameof(reader));

			// Each loaded soul's space crew is re-added with registration, so it gets a tree
			// entry, a place in the update order and an ID entry, just as it would at run time.
			CrewSoul[] souls_in_space = reader.ReadFromPath<CrewSoul[]>(nameof(InSpace), 0, null, null);
			foreach (CrewSoul soul in souls_in_space) {
				AddSpaceCrew(soul.SpaceCrew, true);
			}

			if (reader.HasValueAt(nameof(HomelessJob))) {
				HomelessJob.ReadFrom(reader.GetReaderAtPath(nameof(HomelessJob)));
			}
			if (reader.HasValueAt(nameof(RefillO2Job))) {
				RefillO2Job.ReadFrom(reader.GetReaderAtPath(nameof(RefillO2Job)));
			}
		}

		public void RegisterCrew(CrewSoul crew) {
			if (crew == null) throw new ArgumentNullException(nameof(crew));

			// A default ObjectID marks an unassigned soul. It draws random IDs from the
			// simulation's generator until one is unused, so every peer with the same random state
			// picks the same ID.
			if (crew.UniqueID == new ObjectID()) {
				do {
					((ICrewSoulMembers)crew).UniqueID = ObjectID.NewRandom(Sim.Rand);
				} while (_soulsByID.ContainsKey(crew.UniqueID));
			}
			// Dictionary.Add throws if a soul arrives with an ID that is already registered.
			_soulsByID.Add(crew.UniqueID, crew);
			_allSouls.Add(crew);

			((ICrewSoulMembers)crew).OnRegistered(Sim);
		}
		public void UnregisterCrew(CrewSoul crew) {
			if (crew == null) throw new ArgumentNullException(nameof(crew));
			// Removal from the dictionary doubles as the registration check, so unknown souls fail
			// before the list or callbacks are touched.
			if (_soulsByID.Remove(crew.UniqueID) == false) throw new InvalidOperationException("Crew was not registered.");
			_allSouls.Remove(crew);
			((ICrewSoulMembers)crew).OnUnregistered(Sim);
		}
		public void AddSpaceCrew(SpaceCrew crew, bool registerWithSim = true) {
			if (crew == null) throw new ArgumentNullException(nameof(crew));
			if (crew.Sim != null) throw new InvalidOperationException("The specified crew is already in a game simulation.");

			AddingSpaceCrew?.Invoke(this, crew);

			Sim.Children.Add(crew);
			// NaN means the crew has no schedule yet; the random value spreads new crew over the
			// cycle rather than having them all fall due on one tick.
			if (double.IsNaN(crew.NextUpdateAt)) {
				((ISpaceCrewMembers)crew).NextUpdateAt = Sim.Rand.Double();
			}
			((ISpaceCrewMembers)crew).NextUpdateAt += CrewTime;
			// Must follow the CrewTime adjustment above: NextUpdateAt is stored relative while out
			// of the sim and becomes absolute here, and the insertion point is chosen by the
			// absolute time.
			InsertCrewIntoUpdateList(crew);
			// The tree is seeded from DetWorldCircle; later positions come from UpdateCrewTree.
			_crewTreeKeys.Add(crew, _crewTree.AddGetKey(crew, crew.DetWorldCircle));

			if (registerWithSim == true) {
				RegisterCrew(crew.Soul);
			}

			AddedSpaceCrew?.Invoke(this, crew);
		}
		public void RemoveSpaceCrew(SpaceCrew crew, bool unregisterWithSim = true) {
			if (crew == null) throw new ArgumentNullException(nameof(crew));
			// Only crew whose Sim is this simulation pass; this keeps the list, tree and key
			// lookups below from running on a crew they never held.
			if (crew.Sim != Sim) throw new InvalidOperationException("The specified crew is not in the game simulation.");

			RemovingSpaceCrew?.Invoke(this, crew);

			Sim.Children.Remove(crew);
			if (unregisterWithSim == true) {
				UnregisterCrew(crew.Soul);
			}
			// Runs before NextUpdateAt is made relative again, because the segment to search is
			// picked from the absolute time.
			RemoveCrewFromUpdateList(crew);
			_crewTree.Remove(_crewTreeKeys[crew]);
			_crewTreeKeys.Remove(crew);
			// The culler that queued it may have drawn after this frame's pass, so it leaves the
			// queue too rather than being drawn out of the sim.
			_renderQueue.Remove(crew);
			((ISpaceCrewMembers)crew).NextUpdateAt -= CrewTime;

			RemovedSpaceCrew?.Invoke(this, crew);
		}
		/// <summary>
		/// Queries the deterministic crew tree, whose circles are only moved in the crew-tree tick,
		/// so results track DetWorldCircle as of that tick.
		/// </summary>
		public void DetFindSpaceCrewIntersectingWith<TShape>(TShape detWorldShape, ICollection<SpaceCrew> found, Predicate<SpaceCrew> condition = null) where TShape : I2DShape, IShapeMethods<Rect>, IShapeMethods<Circle> {
			if (found == null)
				throw new ArgumentNullException(nameof(found));

			using (TempList<Geo<SpaceCrew, Circle>> cs = TempList<Geo<SpaceCrew, Circle>>.Alloc()) {
				_crewTree.FindIntersectsWith(detWorldShape, cs);
				for (int i = 0; i < cs.Count; i++) {
					SpaceCrew crew = cs[i].Object;
					if (condition == null || condition(crew)) {
						found.Add(crew);
					}
				}
			}
		}
		public void FindSpaceCrewIntersectingWith<TShape>(TShape worldShape, ICollection<SpaceCrew> found, Predicate<SpaceCrew> condition = null) where TShape : I2DShape, IShapeMethods<Circle>, IShapeMethods<Rect> {
			if (found == null)
				throw new ArgumentNullException(nameof(found));

			// Unlike the Det variant, this searches the scene's renderable bounds, keeps only
			// nodes that are SpaceCrew and then tests their WorldCircle exactly, because the
			// bounds query matches rectangles.
			using (TempList<Geo<IRenderableSceneObject, Rect>> cs = TempList<Geo<IRenderableSceneObject, Rect>>.Alloc()) {
				Sim.BoundedRenderables.FindIntersectsWith(worldShape, cs, RenderLayers.DebugDrawObjectsMask);
				for (int i = 0; i < cs.Count; i++) {
					SpaceCrew crew = ((SceneComponent)cs[i].Object).Node as SpaceCrew;
					if (crew != null && worldShape.IntersectsWith(crew.WorldCircle)) {
						if (condition == null || condition(crew)) {
							found.Add(crew);
						}
					}
				}
			}
		}
		public bool DetHasSpaceCrewIntersectingWith<TShape>(TShape detWorldShape, Predicate<SpaceCrew> condition = null) where TShape : I2DShape, IShapeMethods<Rect>, IShapeMethods<Circle> {
			if (condition == null) {
				return _crewTree.HasIntersectsWith(detWorldShape);
			}
			else {
				// Any stops at the first crew that satisfies the condition.
				return _crewTree.FindIntersectsWith(detWorldShape)
					.Any(geo => condition(geo.Object));
			}
		}
		public int CountCrewForPlayer(int playerIndex) {
			int c_result = 0;

			// Union drops ships that appear in both sequences, so a ship that is mid-jump and
			// still in Sim.Ships is counted once.
			IEnumerable<Ship> ships = Sim.Ships.Union(FtlLocalJumpCommand.GetJumpingShips(Sim));
			foreach (Ship ship in ships) {
				if (ship.Metadata.PlayerIndex == playerIndex) {
					c_result += ship.Crew.Assigned.Count;
				}
			}

			foreach (SpaceCrew crew in _inSpace) {
				// Only in-space crew without a HomeShip are counted here; those with one are
				// skipped.
				if (crew.Soul.HomeShip == null && crew.Soul.PlayerIndex == playerIndex) {
					c_result++;
				}
			}
			return c_result;
		}
		#endregion

		#region SpaceCrew.ISimCrewManagerMembers Implementation
		/// <summary>
		/// Space crew call this while being culled; the queue is drawn and cleared in Draw.
		/// </summary>
		void SpaceCrew.ISimCrewManagerMembers.QueueRender(SpaceCrew sc) {
			_renderQueue.Add(sc);
		}
		#endregion

		#region SimComponent Overrides
		protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect) {
			if (_renderQueue.Count == 0)
				return;

			// Normals
			if (Sim.Rendering.NormalsTarget != null ||
				Sim.Rendering.DiffuseTarget != null) {
				// The current target is saved so the main pass below draws where the caller
				// expected.
				var oldRT = App.Graphics.RenderTarget;

				if (Sim.Rendering.NormalsTarget != null) {
					// The texture is unbound before the same target is set for writing, and
					// rebound below once drawing into it has finished.
					App.Graphics.SetTexture(ShaderConstantIDs.NormalsTarget, null);
					App.Graphics.RenderTarget = Sim.Rendering.NormalsTarget;
					Draw(Rules.SpaceCrewNormalsAtlasMaterial);
				}
				if (Sim.Rendering.DiffuseTarget != null) {
					App.Graphics.SetTexture(ShaderConstantIDs.DiffuseTarget, null);
					App.Graphics.RenderTarget = Sim.Rendering.DiffuseTarget;
					Draw(Rules.SpaceCrewDiffuseAtlasMaterial);
				}

				App.Graphics.RenderTarget = oldRT;

				if (Sim.Rendering.NormalsTarget != null) {
					App.Graphics.SetTexture(ShaderConstantIDs.NormalsTarget, Sim.Rendering.NormalsTarget);
				}
				if (Sim.Rendering.DiffuseTarget != null) {
					App.Graphics.SetTexture(ShaderConstantIDs.DiffuseTarget, Sim.Rendering.DiffuseTarget);
				}
			}
			// The main pass runs whether or not the extra targets exist.
			Draw(Rules.SpaceCrewAtlasMaterial);

			if (Sim.Rendering.NormalsTarget != null) {
				App.Graphics.SetTexture(ShaderConstantIDs.NormalsTarget, Sim.Rendering.NormalsTarget);
			}
			if (Sim.Rendering.DiffuseTarget != null) {
				App.Graphics.SetTexture(ShaderConstantIDs.DiffuseTarget, Sim.Rendering.DiffuseTarget);
			}

			// Jets
			for (int i = 0; i < _renderQueue.Count; i++) {
				((ISpaceCrewMembers)_renderQueue[i]).UpdateJets();
			}

			// Clearing means a crew is only drawn in a frame that queued it again.
			_renderQueue.Clear();

			// Sets the material once and draws every queued crew with it, so each pass costs one
			// material change.
			void Draw(Material mat) {
				App.Graphics.SetToMaterial(mat);
				for (int i = 0; i < _renderQueue.Count; i++) {
					((ISpaceCrewMembers)_renderQueue[i]).Draw();
				}
			}
		}
		protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root) {
			// Source refreshes run first and even when no crew are in space.
			RefreshCrewSources();
			FixedUpdateSpaceCrew(fixedUpdater);
		}
		#endregion

		#region Refreshing Sources
		private void RefreshCrewSources() {
			if (_allSouls.Count == 0)
				return;

			// Wraps both after a full pass and when unregistering has shrunk the list below the
			// cursor.
			if (_nextSourceRefresh >= _allSouls.Count) {
				_nextSourceRefresh = 0;
			}
			// This is an end index, not a count. With 25 souls and 10 refreshes per tick,
			// successive ticks cover 0–9, 10–19, 20–24, then wrap to 0.
			int num_to_refresh = Mathx.Min(_nextSourceRefresh + Rules.SourceRefreshesPerTick, _allSouls.Count);

			while (_nextSourceRefresh < num_to_refresh) {
				_allSouls[_nextSourceRefresh++].RefreshSource(false);
			}
		}
		#endregion

		#region Space Crew Updates
		private void FixedUpdateSpaceCrew(FixedUpdater fixedUpdater) {
			if (_inSpace.Count == 0)
				return;

			CrewTime += (float)fixedUpdater.Interval * Rules.CrewUpdatesPerSecond;
			int startIndex = _nextCrewToUpdate;
			int endIndex = startIndex;

			SpaceCrew crew;
			// Takes due crew in order from the cursor and pushes each to the next cycle, which
			// keeps the ring sorted. With 4 crew, cursor 3 and three due, endIndex becomes 6, crew
			// 3, 0 and 1 are updated and the cursor ends at 2.
			while ((crew = _inSpace[_nextCrewToUpdate]).NextUpdateAt <= CrewTime) {
				((ISpaceCrewMembers)crew).NextUpdateAt += 1;
				_nextCrewToUpdate = (_nextCrewToUpdate + 1) % _inSpace.Count;
				endIndex++;
			}

			VerifyListOrder();

			// Jobs run serially in ring order because they draw from the shared random generator,
			// whose sequence must match between runs.
			UpdateCrewJobs(startIndex, endIndex);

			// Update destination asynchonously (sort of)
			FastParallel.For(startIndex, endIndex, (start, end, data) => ((SimCrewManager) data).UpdateCrewDestinationAsync(start, end), this, false, null, nameof(FixedUpdateSpaceCrew));
			// Every space crew gets the serial update, not only those due this tick.
			for (int i = 0; i < _inSpace.Count; i++) {
				((ISpaceCrewMembers)_inSpace[i]).Update(); // update safe things
			}

			// Update position asynchronously
			FastParallel.For(0, _inSpace.Count, (start, end, data) => ((SimCrewManager) data).UpdateCrewAsync(start, end), this, false, null, nameof(FixedUpdateSpaceCrew));

			for (int i = 0; i < _inSpace.Count; i++) {
				Sim.Nebulas.RefreshCrewNebulaType(_inSpace[i]);
			}
		}
		private void UpdateCrewJobs(int startIndex, int endIndex) {
			int count = _inSpace.Count; // Count never changes during this period
			// The modulo unwraps ranges that ran past the end of the ring, as in the 3-to-6
			// example above.
			for (int i = startIndex; i < endIndex; i++) {
				SpaceCrew crew = _inSpace[i % count];
				((ICrewSoulMembers)crew.Soul).UpdateJob(Rand);
			}
		}
		private void UpdateCrewDestinationAsync(int startIndex, int endIndex) {
			int count = _inSpace.Count; // Count never changes during this period

			for (int i = startIndex; i < endIndex; i++) {
				((ISpaceCrewMembers)_inSpace[i % count]).UpdateDestinationAsync();
			}
		}
		private void UpdateCrewAsync(int startIndex, int endIndex) {
			int count = _inSpace.Count; // Count never changes during this period

			for (int i = startIndex; i < endIndex; i++) {
				((ISpaceCrewMembers)_inSpace[i % count]).UpdateAsync();
			}
		}
		private void InsertCrewIntoUpdateList(SpaceCrew c) {
			if (c == null) throw new ArgumentNullException(nameof(c));

			if (_inSpace.Count == 0) {
				_inSpace.Add(c);
				return;
			}

			// _inSpace[0] is the earliest already-advanced crew when the cursor is past 0;
			// otherwise nothing has been advanced and every crew belongs in the not-yet-updated
			// segment.
			double nextUpdate = (_nextCrewToUpdate > 0 ? _inSpace[0].NextUpdateAt : float.MaxValue);

			if (c.NextUpdateAt < nextUpdate) {
				// This crew has not yet been updated so add it after _nextCrewToUpdate
				int insertIndex = _inSpace.BinarySearch(_nextCrewToUpdate, _inSpace.Count - _nextCrewToUpdate, c, SpaceCrew.UpdateTimeComparer.Instance);
				if (insertIndex < 0) {
					insertIndex = ~insertIndex;
				}
				_inSpace.Insert(insertIndex, c);
			}
			else {
				// This crew has already been updated once since _nextCrewToUpdate so add it
				// before _nextCrewToUpdate and increment _nextCrewToUpdate
				int insertIndex = _inSpace.BinarySearch(0, _nextCrewToUpdate, c, SpaceCrew.UpdateTimeComparer.Instance);
				if (insertIndex < 0) {
					insertIndex = ~insertIndex;
				}
				_inSpace.Insert(insertIndex, c);
				_nextCrewToUpdate++;
			}
		}
		private void RemoveCrewFromUpdateList(SpaceCrew c) {
			// This mirrors InsertCrewIntoUpdateList, so the same segment is searched for c.
			// The segment is searched for c itself, because two crew can share a time.
			double nextUpdate = (_nextCrewToUpdate > 0 ? _inSpace[0].NextUpdateAt : float.MaxValue);

			if (c.NextUpdateAt < nextUpdate) {
				// This crew has not yet been updated so remove it after _nextCrewToUpdate
				int removeIndex = _inSpace.IndexOf(c, _nextCrewToUpdate, _inSpace.Count - _nextCrewToUpdate);
				_inSpace.RemoveAt(removeIndex);
				// Removing the last entry of the tail can leave the cursor past the end; the ring
				// then restarts at the already-advanced head.
				if (_nextCrewToUpdate >= _inSpace.Count) {
					_nextCrewToUpdate = 0;
				}
			}
			else {
				// This crew has already been updated once since _nextCrewToUpdate so remove it
				// before _nextCrewToUpdate and decrement _nextCrewToUpdate
				int removeIndex = _inSpace.IndexOf(c, 0, _nextCrewToUpdate);
				_inSpace.RemoveAt(removeIndex);
				// Keeps the cursor on the same crew after the entries before it shift down.
				_nextCrewToUpdate--;
			}
		}

		[Conditional("DEBUG")]
		private void VerifyListOrder() {
			double prevUpdateAt = double.MinValue;
			for (int i = 0; i < _inSpace.Count; i++) {
				SpaceCrew crew = _inSpace[(i + _nextCrewToUpdate) % _inSpace.Count];
				if (crew.NextUpdateAt < prevUpdateAt) {
					throw new Exception("Invalid crew list order.");
				}
				prevUpdateAt = crew.NextUpdateAt;
			}
		}
		#endregion

		#region Determinstic Crew Tree
		/// <summary>
		/// Moves each tree entry to the crew's current DetWorldCircle, which is what the Det
		/// queries test against.
		/// </summary>
		private void UpdateCrewTree(FixedUpdater fixedUpdater, SceneRoot root) {
			for (int i = 0; i < _inSpace.Count; i++) {
				var crew = _inSpace[i];
				var key = _crewTreeKeys[crew];
				_crewTree.Move(key, crew.DetWorldCircle);
			}
		}
		#endregion
	}
}
