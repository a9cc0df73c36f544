/*
 * Keeps a ship's crewmen in one list that doubles as a circular update schedule ordered by each
 * crewman's NextUpdateAt, plus a padded grid that maps cells to the crewmen standing in them.
 * Adding and removing go through AddCrewman and RemoveCrewman, which keep the list, the grid, the
 * ship's components and the change events in step. Each fixed tick advances CrewTime, walks the
 * schedule from _nextCrewmanToUpdate over every crewman who is due, and runs jobs, parallel
 * movement, post-movement and parallel quad updates over that range in that order. A flag set by
 * additions and new sources makes the next tick reassign sourceless crew first.
 */
#nullable enable

using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Roles;
using Halfling;
using static Halfling.App;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Performance;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Garvetix.Ships.Crew
{
	[ReflectiveSerialization(Explicit = true)]
	partial class CrewManager : ShipComponent, Crewman.ICrewManagerMembers, CrewSource.ICrewManagerMembers, IEnumerable<Crewman>
	{
		/// <summary>
		/// Members a crewman exposes only to its manager: the schedule fields and the update stages
		/// FixedUpdate calls.
		/// </summary>
		public interface ICrewmanMembers
		{
			int SequenceID { get; set; }
			double NextUpdateAt { get; set; }

			void UpdateJob();

			void UpdateDestinationAsync();
			void UpdateMovementAsync(float dt, ref Crewman.CrewUpdateData updateData);
			void UpdatePostMovement(ref Crewman.CrewUpdateData updateData);

			void UpdateQuadsAsync(double curCrewTime, ref Crewman.CrewUpdateData updateData);
		}

		/// <summary>
		/// Padding in cells added around the cell grid whenever it is created or grown, so nearby
		/// moves do not reallocate it.
		/// </summary>
		const int EXTEND_EDGE_BY = 5;

		/// <summary>
		/// Indexed by cell plus _cellsToCrewmenOffset; stays null until the first EnlargeToFit.
		/// </summary>
		private Fast2DArray<TempList<Crewman>>? _cellsToCrewmen;
		private IntVector2 _cellsToCrewmenOffset;

		private readonly List<Crewman> _crew = new();
		/// <summary>
		/// Rotation point of the circular schedule: _crew[_nextCrewmanToUpdate..Count) is sorted by
		/// NextUpdateAt, then _crew[0.._nextCrewmanToUpdate) holds later, also sorted, times.
		/// </summary>
		private int _nextCrewmanToUpdate = 0;
		private bool _needsCrewSourceAssignment;
		private readonly FastParallelAction _updateCrewAsync;
		private readonly FastParallelAction _updateCrewQuadsAsync;

		public event Action<Crewman>? CrewmanAdding;
		public event Action<Crewman>? CrewmanAdded;
		public event Action<Crewman>? CrewmanRemoving;
		public event Action<Crewman>? CrewmanRemoved;

		public int Count => _crew.Count;
		public Crewman this[int index] => _crew[index];

		/// <summary>
		/// Rises by one per added crewman, so SequenceIDs reflect add order.
		/// </summary>
		private int _nextSequenceID = int.MinValue;

		public CrewRules Rules => GameApp.Rules.Crew;
		public int TotalCrewCapacity => Ship!.Parts.TotalCrewCapacity;
		public int RemainingCrewCapacity => TotalCrewCapacity - Count;
		public int TotalMoneyValue => Count * Rules.CostPerCrew;
		private int p_killedCrew;
		[Serialize]
		public int KilledCrew { get => p_killedCrew; set => p_killedCrew = Mathx.Max(0, value); }
		public double CrewTime { get; private set; }
		/// <summary>
		/// Adds the fraction of the next tick already elapsed, in crew-update units, for smooth
		/// presentation between fixed ticks.
		/// </summary>
		public double InterpolatedCrewTime => CrewTime + (Sim == null ? 0 : Sim.FixedUpdater.TValue * (float)Sim.FixedUpdater.Interval * Rules.CrewUpdatesPerSecond);

		private static readonly IReadOnlyList<Crewman> s_emptyCrewList = new List<Crewman>();

		private int _updateStartIndex;

		/// <summary>
		/// One slot per crewman updated this tick, indexed by schedule position minus
		/// _updateStartIndex.
		/// </summary>
		private Crewman.CrewUpdateData[] _crewUpdateData = new Crewman.CrewUpdateData[8];

		public CrewManager()
		{
			FixedUpdateBucket = FixedUpdaterBuckets.Bucket_Minus10;

			// The delegates are built once here so the parallel calls in FixedUpdate do not
			// allocate them each tick.
			_updateCrewAsync = UpdateCrewAsync;
			_updateCrewQuadsAsync = UpdateCrewQuadsAsync;
		}

		/// <summary>
		/// Only the clock and the schedule pointer feed the hash.
		/// </summary>
		public void GetIntegrityHash(IntegrityHash iHash)
		{
			CrewTime.GetIntegrityHash(iHash);
			_nextCrewmanToUpdate.GetIntegrityHash(iHash);
		}

		#region Crew Creation/Removal

		/// <summary>
		/// Every requested crewman is created even when the source is full; only those that fit are
		/// assigned to it.
		/// </summary>
		public void CreateCrewmenAtSource(CrewSource source, int count, Queue<Crewman>? cache = null)
		{
			if (source == null) throw new ArgumentNullException(nameof(source));
			if (source.Ship != Ship) throw new InvalidOperationException("The specified crew source does not belong to the ship.");

			for (int i = 0; i < count; i++)
			{
				GetCrewSpawnLocRot(source, out var loc, out var rot);
				var crew = CreateCrewman(loc, rot, cache);

				if (source.RemainingCapacity > 0)
					source.AssignCrewman(crew);
			}
		}

		public Crewman CreateCrewman(Vector2 loc, Direction rot, Queue<Crewman>? cache = null)
		{
			Crewman crewman;
			if (cache != null && cache.Count > 0)
			{
				crewman = cache.Dequeue();
				crewman.SetLocation(loc);
				crewman.SetRotation(rot);
			}
			else
				crewman = new Crewman(loc, rot, Ship!.Roles.DefaultRole.ID, Rand.UInt32());

			AddCrewman(crewman);
			return crewman;
		}

		/// <summary>
		/// Spreads crew over sources weighted by free seats; for example, free seats A=3 and B=1
		/// give A a 3 in 4 chance on the first pick, and each pick lowers that source's weight by
		/// one, dropping it once it reaches zero.
		/// </summary>
		public void CreateCrewmenAtRandomParts(int count, Queue<Crewman>? cache = null)
		{
			if (count <= 0) return;
			using (var capacities = TempFloatRouletteWheel<CrewSource>.Alloc())
			using (var crewToCreatePerSource = TempDictionary<CrewSource, int>.Alloc())
			{
				foreach (var source in CrewSource.GetAllOnShip(Ship!))
					capacities.Add(source, source.Rules.Crew - source.AssignedCrew.Count);

				for (int i = 0; i < count; i++)
				{
					var roulPick = capacities.RemoveRandom(Rand);
					crewToCreatePerSource.TryGetValue(roulPick.Object, out int oldCount);
					crewToCreatePerSource[roulPick.Object] = oldCount + 1;

					roulPick.Weight -= 1;
					if (roulPick.Weight > 0) capacities.Add(roulPick);
				}

				// Creation is batched per source after all picks so each source gets one
				// CreateCrewmenAtSource call.
				foreach (var (source, sourceCount) in crewToCreatePerSource)
					CreateCrewmenAtSource(source, sourceCount, cache);
			}
		}

		/// <summary>
		/// Registration order matters: SequenceID and a valid role are set before CrewmanAdding,
		/// the cell entry before the ship sees the component, and the schedule insert after
		/// NextUpdateAt is made absolute.
		/// </summary>
		public void AddCrewman(Crewman crewman)
		{
			if (crewman == null) throw new ArgumentNullException(nameof(crewman));
			if (crewman.Ship != null) throw new InvalidOperationException("The specified crewman already belongs to a ship.");

			((ICrewmanMembers)crewman).SequenceID = _nextSequenceID++;

			if (Ship!.Roles.GetRoleByID(crewman.RoleID) == null)
				crewman.SetRole(Ship.Roles.DefaultRole.ID, false);

			CrewmanAdding?.Invoke(crewman);

			AddCrewmanToCell(crewman, crewman.CurrentCell);
			Ship.Components.Add(crewman);

			// A new crewman gets a random offset in crew-update units so new crew do not all fall
			// due on the same tick; a loaded crewman keeps the relative time RemoveCrewman left.
			if (double.IsNaN(crewman.NextUpdateAt))
				((ICrewmanMembers)crewman).NextUpdateAt = Rand.Double();
			((ICrewmanMembers)crewman).NextUpdateAt += CrewTime;

			InsertCrewmanIntoUpdateList(crewman);

			_needsCrewSourceAssignment = true;

			CrewmanAdded?.Invoke(crewman);
		}

		/// <summary>
		/// The reverse of AddCrewman; subtracting CrewTime turns NextUpdateAt back into a time
		/// relative to now, so the crewman can be re-added later with its place in the cycle.
		/// </summary>
		public void RemoveCrewman(Crewman crewman, bool killed, bool removeFromJob = true)
		{
			if (crewman == null) throw new ArgumentNullException(nameof(crewman));
			if (crewman.Ship != Ship) throw new InvalidOperationException("The specified crewman does not belong to the ship.");

			CrewmanRemoving?.Invoke(crewman);

			if (removeFromJob)
				crewman.Job?.UnassignCrewman(crewman);

			Ship!.Components.Remove(crewman);
			// A crewman missing from its cell means the grid and CurrentCell disagree, so the
			// removal stops here.
			if (!RemoveCrewmanFromCell(crewman, crewman.CurrentCell))
				throw new Exception("Internal error: Crewman was not present in the cells to crew map.");
			RemoveCrewmanFromUpdateList(crewman);
			((ICrewmanMembers)crewman).NextUpdateAt -= CrewTime;

			CrewmanRemoved?.Invoke(crewman);

			if (killed)
				KilledCrew++;
		}

		public void Clear()
		{
			while (Count > 0)
				RemoveCrewman(this[0], false, true);
		}

		/// <summary>
		/// Stops early when the crew runs out, so a count above Count just empties the list.
		/// </summary>
		public void RemoveRandomCrew(int count)
		{
			for (int i = 0; i < count && Count > 0; i++)
			{
				var crewman = Rand.SelectElement<Crewman>(_crew);
				RemoveCrewman(crewman, false, true);
			}
		}

		/// <summary>
		/// Negative remaining capacity means more crew than seats; for example capacity 10 with 13
		/// crew removes 3 at random.
		/// </summary>
		public void AdjustCrewPopulation()
		{
			int n = RemainingCrewCapacity;
			if (n > 0)
				CreateCrewmenAtRandomParts(n, null);
			else if (n < 0)
				RemoveRandomCrew(-n);
		}

		#endregion Crew Creation/Removal

		#region Lookup

		public IReadOnlyList<Crewman> GetCrewAt(int column, int row) => GetCrewAt(new IntVector2(column, row));

		/// <summary>
		/// Walks the rectangle row by row with right and bottom edges exclusive.
		/// </summary>
		public IEnumerable<Crewman> GetCrewAt(IntRect rect)
		{
			for (int y = rect.Top; y < rect.Bottom; y++)
			{
				for (int x = rect.Left; x < rect.Right; x++)
				{
					foreach (var crewman in GetCrewAt(x, y))
						yield return crewman;
				}
			}
		}

		/// <summary>
		/// Linear scan, as _crew is ordered by update time rather than by SequenceID.
		/// </summary>
		public Crewman? GetCrewmanBySequenceID(int id) =>
			_crew.FirstOrDefault(c => c.SequenceID == id);

		#endregion Lookup

		#region Enumerable

		public IEnumerator<Crewman> GetEnumerator()
		{
			return _crew.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion Enumerable

		#region Serialization

		public void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null) throw new ArgumentNullException(nameof(writer));

			// When crewmen are all removed from _crew, we don't know their SequenceID. When reloading the game, they'd
			// end up in a different sort order, which would break things if there are crew sources present that refer 
			// to crewmen by SequenceID. Thus we must write, and restore, the crew in sorted order.
			var crews = new List<Crewman>(this);
			crews.Sort((c1, c2) => c1.SequenceID.CompareTo(c2.SequenceID));

			writer.WriteToPath("Crew", crews);
			writer.ReflectiveWrite(this);
		}

		/// <summary>
		/// Crew are re-added in the stored order, so their new SequenceIDs keep the same relative
		/// order as before saving.
		/// </summary>
		public void ReadFrom(GenericSerialReader reader)
		{
			if (reader == null) throw new ArgumentNullException(nameof(reader));

			var crew = reader.ReadFromPath<Crewman[]>("Crew");
			foreach (var item in crew)
			{
				// A zero seed is rerolled until non-zero.
				while (item.AppearanceSeed == 0)
					item.AppearanceSeed = App.Rand.UInt32();

				AddCrewman(item);
			}

			reader.ReflectiveRead(this);
		}

		public void FixCrewWithNoRoles()
		{
			// Any crewman whose role is no longer present is given the default role.
			int defaultRoleID = Ship!.Roles.DefaultRole.ID;
			foreach (var crewman in this)
			{
				if (Ship.Roles.GetRoleByID(crewman.RoleID) == null)
					crewman.SetRole(defaultRoleID, true);
			}
		}

		/// <summary>
		/// Matches roles by reference, not by ID.
		/// </summary>
		public void RefreshCrewGraphicsWithRole(Role role)
		{
			if (role == null) throw new ArgumentNullException(nameof(role));

			foreach (var crewman in this)
			{
				if (crewman.Role == role)
					crewman.OnGraphicsRefreshNeeded();
			}
		}

		#endregion Serialization

		/// <summary>
		/// Seats each crewman without a source in three passes: first the part at its remembered
		/// source location, then the part it stands in, then any open source in round-robin order;
		/// whoever is left still has no source, and the flag is cleared either way.
		/// </summary>
		public void AssignCrewToSources()
		{
			bool _AssignToPart(Crewman s, Part? part)
			{
				// Parts with no crew capacity or no free source are skipped so the crewman falls
				// through to the next pass.
				if (part == null || part.Rules.CrewCapacity == 0)
					return false;

				var source = CrewSource.GetOnPart(part);
				if (source == null || source.RemainingCapacity <= 0)
					return false;

				source.AssignCrewman(s);
				return true;
			}

			using (var crewWithNoSource = TempList<Crewman>.Alloc())
			{
				for (int i = 0; i < _crew.Count; i++)
				{
					var crewman = _crew[i];
					if (crewman.CrewSource == null)
						crewWithNoSource.Add(crewman);
				}

				// If the crewman has left its source point, and we're still waiting to re-enter that part (e.g. a chair in a hallway)
				for (int i = crewWithNoSource.Count - 1; i >= 0; i--)
				{
					var crewman = crewWithNoSource[i];
					var part = Ship!.Parts[crewman.CrewSourceLoc, PartRectType.Normal];
					if (_AssignToPart(crewman, part))
						crewWithNoSource.RemoveAt(i);
				}

				// If the crewman is in a part that it's associated with (e.g. appeared there), it should move into its
				// source point
				for (int i = crewWithNoSource.Count - 1; i >= 0; i--)
				{
					var crewman = crewWithNoSource[i];
					if (_AssignToPart(crewman, crewman.CurrentPart))
						crewWithNoSource.RemoveAt(i);
				}

				if (crewWithNoSource.Count > 0)
				{
					using var openSources = TempQueue<CrewSource>.Alloc();
					foreach (var source in CrewSource.GetAllOnShip(Ship!))
					{
						if (source.RemainingCapacity > 0)
							openSources.Enqueue(source);
					}

					for (int i = crewWithNoSource.Count - 1; i >= 0 && openSources.Count > 0; i--)
					{
						var crewman = crewWithNoSource[i];
						var nextSource = openSources.Dequeue();

						nextSource.AssignCrewman(crewman);
						// A source with seats left goes back to the end of the queue, spreading
						// crew one at a time across sources.
						if (nextSource.RemainingCapacity > 0)
							openSources.Enqueue(nextSource);
					}
				}

				_needsCrewSourceAssignment = false;
			}
		}

		/// <summary>
		/// Keeps the cell grid in step when a crewman moves between cells.
		/// </summary>
		void Crewman.ICrewManagerMembers.OnCrewCellChanged(Crewman c, IntVector2 oldCell, IntVector2 newCell)
		{
			RemoveCrewmanFromCell(c, oldCell);
			AddCrewmanToCell(c, newCell);
		}

		void CrewSource.ICrewManagerMembers.OnCrewSourceAdded(CrewSource source)
		{
			_needsCrewSourceAssignment = true;
		}

		/// <summary>
		/// Puts the crewman into whichever sorted segment its time belongs to; with the pointer at
		/// 0 the whole list is one segment, so firstCrewmanAt becomes float.MaxValue and the full
		/// range is searched.
		/// </summary>
		void InsertCrewmanIntoUpdateList(Crewman c)
		{
			if (c == null) throw new ArgumentNullException(nameof(c));

			if (_crew.Count == 0)
			{
				_crew.Add(c);
				return;
			}

			double firstCrewmanAt = _nextCrewmanToUpdate > 0 ? _crew[0].NextUpdateAt : float.MaxValue;

			if (c.NextUpdateAt < firstCrewmanAt)
			{
				int index = _crew.BinarySearch(_nextCrewmanToUpdate, _crew.Count - _nextCrewmanToUpdate, c, Crewman.UpdateTimeComparer.Instance);
				if (index < 0) index = ~index;
				_crew.Insert(index, c);
			}
			else
			{
				// Insertion into the wrapped head segment shifts the tail one slot right, so the
				// pointer moves with it.
				int index = _crew.BinarySearch(0, _nextCrewmanToUpdate, c, Crewman.UpdateTimeComparer.Instance);
				if (index < 0) index = ~index;
				_crew.Insert(index, c);
				_nextCrewmanToUpdate++;
			}
		}

		/// <summary>
		/// Uses the same segment test as insertion, so NextUpdateAt must not have changed since the
		/// crewman was inserted.
		/// </summary>
		void RemoveCrewmanFromUpdateList(Crewman c)
		{
			double firstCrewmanAt = _nextCrewmanToUpdate > 0 ? _crew[0].NextUpdateAt : float.MaxValue;

			if (c.NextUpdateAt < firstCrewmanAt)
			{
				int index = _crew.BinarySearch(_nextCrewmanToUpdate, _crew.Count - _nextCrewmanToUpdate, c, Crewman.UpdateTimeComparer.Instance);
				_crew.RemoveAt(index);

				// Removing the last tail entry when the pointer sat there would leave it past the
				// end; pointing to 0 restarts at the head, which is then the only segment.
				if (_nextCrewmanToUpdate >= _crew.Count)
					_nextCrewmanToUpdate = 0;
			}
			else
			{
				int index = _crew.BinarySearch(0, _nextCrewmanToUpdate, c, Crewman.UpdateTimeComparer.Instance);
				_crew.RemoveAt(index);
				// Removal from the head shifts the tail one slot left.
				_nextCrewmanToUpdate--;
			}
		}

		/// <summary>
		/// Walks the list circularly from the pointer and checks NextUpdateAt never decreases;
		/// compiled out outside DEBUG builds.
		/// </summary>
		[Conditional("DEBUG")]
		private void VerifyListOrder()
		{
			double last = double.MinValue;

			for (int i = 0; i < _crew.Count; i++)
			{
				var c = _crew[(i + _nextCrewmanToUpdate) % _crew.Count];
				if (c.NextUpdateAt < last) throw new Exception("Invalid crew list order.");
				last = c.NextUpdateAt;
			}
		}

		protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			if (_crew.Count == 0) return;

			if (_needsCrewSourceAssignment)
				AssignCrewToSources();

			// CrewTime counts crew updates; for example a 1/60 s interval with 10 updates per
			// second adds about 0.167 per tick, so each crewman comes due roughly every sixth
			// tick.
			CrewTime += (float)fixedUpdater.Interval * Rules.CrewUpdatesPerSecond;

			_updateStartIndex = _nextCrewmanToUpdate;
			int endIndex = _updateStartIndex;
			// Advancing a due crewman by one update moves it behind the pointer, which keeps the
			// circular order; endIndex keeps counting past Count and later loops reduce it modulo
			// Count.
			while (_crew[_nextCrewmanToUpdate] is var c && c.NextUpdateAt <= CrewTime)
			{
				((ICrewmanMembers)c).NextUpdateAt++;
				_nextCrewmanToUpdate = (_nextCrewmanToUpdate + 1) % _crew.Count;
				endIndex++;
			}

			// Sizes the per-update buffer for this tick's batch before any stage writes to it.
			Util.EnsureCapacity(ref _crewUpdateData, endIndex - _updateStartIndex);

			// Jobs run on the main thread first; movement results in _crewUpdateData must exist
			// before post-movement reads them, and quads run last on the final positions.
			UpdateCrewJobs(_updateStartIndex, endIndex);
			FastParallel.For(_updateStartIndex, endIndex, _updateCrewAsync);
			UpdateCrewPostMovement(_updateStartIndex, endIndex);
			FastParallel.For(_updateStartIndex, endIndex, _updateCrewQuadsAsync);
		}

		void UpdateCrewJobs(int startIndex, int endIndex)
		{
			int count = _crew.Count;
			for (int i = startIndex; i < endIndex; i++)
			{
				((ICrewmanMembers)_crew[i % count]).UpdateJob();
			}
		}

		void UpdateCrewAsync(int startIndex, int endIndex)
		{
			int count = _crew.Count;
			for (int i = startIndex; i < endIndex; i++)
				((ICrewmanMembers)_crew[i % count]).UpdateDestinationAsync();

			// Each update step stands for one crew update, so dt is the same for every crewman
			// regardless of frame rate.
			float dt = 1f / Rules.CrewUpdatesPerSecond;

			for (int i = startIndex; i < endIndex; i++)
				((ICrewmanMembers)_crew[i % count]).UpdateMovementAsync(dt, ref _crewUpdateData[i - _updateStartIndex]);
		}

		void UpdateCrewPostMovement(int startIndex, int endIndex)
		{
			int count = _crew.Count;
			for (int i = startIndex; i < endIndex; i++)
				((ICrewmanMembers)_crew[i % count]).UpdatePostMovement(ref _crewUpdateData[i - startIndex]);
		}

		void UpdateCrewQuadsAsync(int startIndex, int endIndex)
		{
			int count = _crew.Count;
			for (int i = startIndex; i < endIndex; i++)
				((ICrewmanMembers)_crew[i % count]).UpdateQuadsAsync(CrewTime, ref _crewUpdateData[i - _updateStartIndex]);
		}

		/// <summary>
		/// Grows the cell grid to cover rect, copying existing cell lists to their shifted
		/// positions; for example a first rect with edges 10,20,30,40 becomes 5,15,35,45, a 30 by
		/// 30 grid with offset (-5,-15), so cell (10,20) lives at index (5,5).
		/// </summary>
		private void EnlargeToFit(IntRect rect)
		{
			if (_cellsToCrewmen == null)
			{
				var newRect = IntRect.FromEdges(rect.Left - EXTEND_EDGE_BY, rect.Top - EXTEND_EDGE_BY, rect.Right + EXTEND_EDGE_BY, rect.Bottom + EXTEND_EDGE_BY);
				_cellsToCrewmen = new Fast2DArray<TempList<Crewman>>(newRect.Width, newRect.Height);
				_cellsToCrewmenOffset = (-newRect.Location);
				return;
			}

			var curRect = GetCurBounds();

			var oldRect = curRect;

			if (!curRect.Contains(rect))
			{
				var newRect = ExtendRect(oldRect, rect);

				// How far old index (0,0) moves inside the new array when the grid grows left or
				// up.
				int oldToNewX = oldRect.X - newRect.X;
				int oldToNewY = oldRect.Y - newRect.Y;

				var newCellsToCrewmen = new Fast2DArray<TempList<Crewman>>(newRect.Width, newRect.Height);

				for (int y = 0; y < oldRect.Height; y++)
				{
					int newY = y + oldToNewY;
					for (int x = 0; x < oldRect.Width; x++)
					{
						int newX = x + oldToNewX;
						newCellsToCrewmen[newX, newY] = _cellsToCrewmen[x, y];
					}
				}

				_cellsToCrewmen = newCellsToCrewmen;
				_cellsToCrewmenOffset = (-newRect.Location);
			}
		}

		private IntRect GetCurBounds()
		{
			return new IntRect(-_cellsToCrewmenOffset.X, -_cellsToCrewmenOffset.Y, _cellsToCrewmen!.Width, _cellsToCrewmen.Height);
		}

		/// <summary>
		/// Only the sides that rect exceeds are pushed out, each with EXTEND_EDGE_BY cells of
		/// padding.
		/// </summary>
		private static IntRect ExtendRect(IntRect curRect, IntRect newRect)
		{
			if (newRect.Left < curRect.Left) curRect.Left = newRect.Left - EXTEND_EDGE_BY;
			if (newRect.Top < curRect.Top) curRect.Top = newRect.Top - EXTEND_EDGE_BY;
			if (newRect.Right > curRect.Right) curRect.Right = newRect.Right + EXTEND_EDGE_BY;
			if (newRect.Bottom > curRect.Bottom) curRect.Bottom = newRect.Bottom + EXTEND_EDGE_BY;
			return curRect;
		}

		/// <summary>
		/// Crewmen appear at the source's idle spot facing a random direction.
		/// </summary>
		void GetCrewSpawnLocRot(CrewSource source, out Vector2 loc, out Direction rot)
		{
			loc = source.GetIdleLocation();
			rot = Rand.Direction();
		}
	}
}
