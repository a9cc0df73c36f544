/*
 * Keeps a part staffed by crew. Assignment gives each crewman one of the part's rule-defined
 * standing points. Arrival adds them to the arrived list, pins their shown position to the nearest
 * free crew location, and trims arrivals beyond the rules' crew count by unassigning the
 * lowest-priority one. Periodic crew updates measure how long the part's prerequisites have gone
 * unmet; past the rules' abandon delay the job wants no crew and its priorities vanish. A separate
 * struct reserves an ammo amount on a storage's pending pick-up count and can lift that
 * reservation for the length of a using block.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Roles;
using Garvetix.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using static Garvetix.Ships.Crew.Jobs.Job;

namespace Garvetix.Ships.Crew.Jobs
{
	class PartCrewJob : Job
	{
		readonly PartCrew _partCrew;

		/// <summary>
		/// Time spent with the part's prerequisite unmet; it resets to zero whenever the
		/// prerequisite is met and is compared against the rules' abandon delay.
		/// </summary>
		Time _timeWithoutPrerequisiteMet;
		Time _timeWithoutHighPriorityPrerequisiteMet;
		/// <summary>
		/// Null until the first OnUpdatedCrew call, which only records the time, so the first
		/// interval is never counted.
		/// </summary>
		Time? _lastUpdateCrewTime;

		public event Action<Job, CrewSoul> CrewmanLeft;
		public event EventHandler<EventArgs> GainedMinCrew;
		public event EventHandler<EventArgs> LostMinCrew;

		public override Part Part => _partCrew.Part;

		/// <summary>
		/// Once the prerequisites have stayed unmet for the abandon delay this drops to zero, and
		/// MinAssignedCrew follows it.
		/// </summary>
		public override int DesiredCrew
		{
			get
			{
				if (ArePrerequisitesMet == false)
					return 0;

				return _partCrew.Rules.Crew;
			}
		}

		public override int MinAssignedCrew => DesiredCrew;

		public bool ArePrerequisitesMet => _timeWithoutPrerequisiteMet < _partCrew.Rules.PrerequisitesUnmetAbandonDelay;

		public bool AreHighPriorityPrerequisitesMet => _timeWithoutHighPriorityPrerequisiteMet < _partCrew.Rules.PrerequisitesUnmetAbandonDelay;

		public ReadOnlyCollection<CrewSoul> ArrivedCrew { get; }
		private readonly List<CrewSoul> _arrivedCrew = new List<CrewSoul>();
		/// <summary>
		/// Maps each assigned crewman to an index into the rules' crew destinations; crew assigned
		/// when there are no destinations or no ship have no entry.
		/// </summary>
		private readonly Dictionary<CrewSoul, int> _crewDestinationIndexes = new Dictionary<CrewSoul, int>();


		/// <summary>
		/// Crew locations not held by an arrived crewman; an entry moves to _usedCrewLocations on
		/// arrival and comes back when its holder's wrapper is destroyed.
		/// </summary>
		private readonly List<CrewLocation> _unusedCrewLocations = new List<CrewLocation>();
		private readonly Dictionary<CrewSoul, CrewLocationWrapper> _usedCrewLocations = new Dictionary<CrewSoul, CrewLocationWrapper>();


		public PartCrewJob(PartCrew partCrew)
		{
			if (partCrew == null) throw new ArgumentNullException(nameof(partCrew));
			_partCrew = partCrew;
			ArrivedCrew = _arrivedCrew.AsReadOnly();

			// A null list leaves the pool empty, so arrivals get no location override.
			if (partCrew.Rules.CrewLocations != null)
			{
				foreach (ID<PartComponentRules> compRulesID in partCrew.Rules.CrewLocations)
				{
					var crewLoc = partCrew.Part.GetComponent<CrewLocation>(compRulesID);
					_unusedCrewLocations.Add(crewLoc);
				}
			}
		}

		public override void OnUpdatedCrew()
		{
			if (_lastUpdateCrewTime != null)
			{
				// Each interval is charged whole to the prerequisite state seen now, e.g. calls at
				// 10s and 12.5s with it unmet add 2.5s.
				Time delta = Sim.LogicalTime - _lastUpdateCrewTime.GetValueOrDefault();

				if (_partCrew.IsPrerequisiteBeforeCrewingMet)
					_timeWithoutPrerequisiteMet = 0f;
				else
					_timeWithoutPrerequisiteMet += delta;

				if (_partCrew.IsHighPriorityPrerequisiteMet)
					_timeWithoutHighPriorityPrerequisiteMet = 0f;
				else
					_timeWithoutHighPriorityPrerequisiteMet += delta;
			}

			_lastUpdateCrewTime = Sim.LogicalTime;
		}

		public override bool IsCrewmanSticky(CrewSoul crewman)
		{
			// Stickiness is withheld while more crew have arrived than the rules ask for, so the
			// trim in OnCrewArrived can still remove someone.
			return _arrivedCrew.Count <= _partCrew.Rules.Crew // trimming 'excess' crew comes first
				&& _arrivedCrew.Contains(crewman)
				&& AssignedCrew.Count >= MinAssignedCrew
				&& GetBaseRolePriority(crewman.Role) != null;
		}

		/// <summary>
		/// Arrived crew get no destination; others get the point stored at assignment, mapped from
		/// rules space through the part's current transform.
		/// </summary>
		public override Destination GetDestination(CrewSoul crewman)
		{
			if (crewman == null) throw new ArgumentNullException(nameof(crewman));
			if (AssignedCrew.Contains(crewman) == false)
				throw new InvalidOperationException("The specified crewman is not assigned to this job.");

			if (_arrivedCrew.Contains(crewman))
				return default;

			if (_crewDestinationIndexes.TryGetValue(crewman, out int destIndex))
			{
				return new Destination(_partCrew.Part,
					_partCrew.Part.TransformPointFromRules(_partCrew.Rules.CrewDestinations[destIndex]));
			}

			// We should always have an unshared destination at this point. If not,
			// default to helping people around us.
			IntRect partRect = _partCrew.Part.PhysicalRect;
			// Crew without a stored index, because the rules list no destinations or there was no
			// ship at assignment, get a random point kept 0.01 inside the part's rectangle.
			return new Destination(_partCrew.Part,
				new Vector2(
					Rand.Single(partRect.Left + 0.01f, partRect.Right - 0.01f),
					Rand.Single(partRect.Top + 0.01f, partRect.Bottom - 0.01f)));
		}

		/// <summary>
		/// With Crew 2, the second arrival raises GainedMinCrew. A third makes the count 3 and
		/// raises nothing. The trim back to 2 raises no LostMinCrew either, since that needs the
		/// count to fall to 1.
		/// </summary>
		public override void OnCrewArrived(CrewSoul crewman, Time dt, out Destination newDest)
		{
			if (crewman == null) throw new ArgumentNullException(nameof(crewman));

			_arrivedCrew.Add(crewman);

			if (_arrivedCrew.Count == _partCrew.Rules.Crew)
				GainedMinCrew?.Invoke(this, EventArgs.Empty);

			// The loop ends because each unassignment reaches OnCrewmanUnassigned, which drops the
			// crewman from _arrivedCrew; priority ties are broken toward the arriving crewman's
			// destination.
			while (_arrivedCrew.Count > _partCrew.Rules.Crew)
			{
				if (!_crewDestinationIndexes.TryGetValue(crewman, out int destIndex))
					destIndex = -1;
				UnassignCrew(GetLowestPriorityArrivedCrew(destIndex));
			}

			// Picks the free location nearest the crewman's ship position; when none is free, the
			// crewman's apparent position is left alone.
			CrewLocation bestCrewLoc = GetBestCrewLocation(crewman.ShipCrew.Location);
			if (bestCrewLoc != null)
			{
				_unusedCrewLocations.Remove(bestCrewLoc);
				_usedCrewLocations.Add(crewman, new CrewLocationWrapper(crewman.ShipCrew, bestCrewLoc));
			}

			newDest = default;
		}

		/// <summary>
		/// Searches always start at the part itself, with no distance to cover.
		/// </summary>
		public override bool GetSearchOrigin(out Destination? origin, out float distanceToOrigin, List<Ship> additionalSearchShips)
		{
			origin = new Destination(_partCrew.Part);
			distanceToOrigin = 0f;
			return true;
		}

		/// <summary>
		/// Written in the order ReadFrom expects: assigned crew, then arrivals, then destination
		/// indexes.
		/// </summary>
		public void WriteTo(GenericSerialWriter writer)
		{
			WriteAssignedCrew(writer);

			writer.WriteToPath("ArrivedCrew", _arrivedCrew);
			writer.WriteToPath("CrewDestinationIndexes", _crewDestinationIndexes);
		}

		public void ReadFrom(GenericSerialReader reader)
		{
			ReadAssignedCrew(reader);

			if (reader.HasValueAt("ArrivedCrew"))
			{
				// Replaying OnCrewArrived rebuilds crew locations and may fire GainedMinCrew.
				// Destination indexes are read afterwards, so during the replay they hold only
				// what assignment already put there.
				foreach (var crewman in reader.ReadFromPath<CrewSoul[]>("ArrivedCrew")!)
					OnCrewArrived(crewman, default, out _);
			}

			if (reader.HasValueAt("CrewDestinationIndexes"))
				reader.ReadContentFromPath("CrewDestinationIndexes", _crewDestinationIndexes);
		}

		public override string ToString() => $"{base.ToString()} for {_partCrew.Part}";

		/// <summary>
		/// The traveling text is chosen while the crewman still has a destination; the part's
		/// localized name is XML-escaped before it goes into either format.
		/// </summary>
		public override string GetJobName(CrewSoul c)
		{
			if (c.Destination.HasDestination)
				return Strings.FormatText("Jobs/OperateTravelingFmt", StringTools.EscapeForXml(Part.Rules.NameKey.Text));	
			return Strings.FormatText("Jobs/OperateArrivedFmt", StringTools.EscapeForXml(Part.Rules.NameKey.Text));	
		}

		protected override void OnCrewAssigned(CrewSoul crew) => OnCrewmanAssigned(this, crew);

		protected override void OnCrewUnassigned(CrewSoul crew) => OnCrewmanUnassigned(this, crew);

		/// <summary>
		/// Places the new crewman at the destination whose best current occupant has the lowest
		/// priority, so empty destinations fill first.
		/// </summary>
		private void OnCrewmanAssigned(Job job, CrewSoul crewman)
		{
			if (_partCrew.Rules.CrewDestinations.Length == 0)
				return;

			if (Ship == null)
				return;

			using (var bestPriByDestIndex = TempList<int>.Alloc())
			{
				// int.MinValue marks a destination nobody holds, and it beats any real priority in
				// the search below.
				for (int i = 0; i < _partCrew.Rules.CrewDestinations.Length; i++)
					bestPriByDestIndex.Add(int.MinValue);

				// Crewmen whose priority is null do not count as holding their destination.
				foreach (var (assignedCrewman, destIndex) in _crewDestinationIndexes)
				{
					if (GetPriority(assignedCrewman) is int maxPri)
					{
						int maxPriAtDest = bestPriByDestIndex[destIndex];

						if (maxPri > maxPriAtDest)
							bestPriByDestIndex[destIndex] = maxPri;
					}
				}

				// The lowest value wins and ties keep the lower index. With three destinations
				// whose best occupants are 5, none and 3, index 1 is picked; if index 1 held a 4,
				// index 2 would win.
				int bestDestIndex = -1;
				int bestDestPri = int.MaxValue;
				for (int i = 0; i < bestPriByDestIndex.Count; i++)
				{
					int pri = bestPriByDestIndex[i];
					if (pri < bestDestPri)
					{
						bestDestIndex = i;
						bestDestPri = pri;
					}
				}

				_crewDestinationIndexes.Add(crewman, bestDestIndex);
			}
		}

		/// <summary>
		/// Crew still traveling only lose their destination index; crew who had arrived also give
		/// back their crew location and raise the leave events.
		/// </summary>
		private void OnCrewmanUnassigned(Job job, CrewSoul crewman)
		{
			_crewDestinationIndexes.Remove(crewman);

			if (_arrivedCrew.Remove(crewman))
			{
				if (_usedCrewLocations.TryGetValue(crewman ,out var crewLocWrapper))
				{
					_usedCrewLocations.Remove(crewman);
					crewLocWrapper.Destroy(this);
				}

				CrewmanLeft?.Invoke(this, crewman);

				// Fires only on the step from exactly Crew arrived to one fewer, the reverse of
				// GainedMinCrew.
				if (_arrivedCrew.Count == _partCrew.Rules.Crew - 1)
					LostMinCrew?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Squared distance keeps the order without a square root; ties keep the earlier pool
		/// entry, and an empty pool gives null.
		/// </summary>
		private CrewLocation GetBestCrewLocation(Vector2 loc)
		{
			float bestDistSq = float.MaxValue;
			CrewLocation bestLoc = null;
			foreach (var loc2 in _unusedCrewLocations)
			{
				float distSq = loc2.Location.DistanceSquaredTo(ref loc);
				if (distSq < bestDistSq)
				{
					bestDistSq = distSq;
					bestLoc = loc2;
				}
			}

			return bestLoc;
		}

		/// <summary>
		/// While a crewman holds a crew location, their apparent position tracks it through its
		/// change events, and so does their rotation when the location enforces it. Destroy undoes
		/// both overrides, unsubscribes, and returns the location to the owning job's free pool.
		/// </summary>
		private class CrewLocationWrapper
		{
			private readonly ShipCrew _crewman;
			private readonly CrewLocation _crewLoc;

			public CrewLocationWrapper(ShipCrew crewman, CrewLocation crewLoc)
			{
				_crewman = crewman;
				_crewLoc = crewLoc;

				_crewman.OverrideApparentLocation = _crewLoc.Location;
				_crewLoc.LocationChanged += OnLocationChanged;

				if (_crewLoc.Rules.EnforceRotation)
				{
					_crewman.OverrideApparentRotation = _crewLoc.Rotation;
					_crewLoc.RotationChanged += OnRotationChanged;
				}
			}

			public void Destroy(PartCrewJob pcj)
			{
				_crewman.OverrideApparentLocation = null;
				_crewLoc.LocationChanged -= OnLocationChanged;
				if (_crewLoc.Rules.EnforceRotation)
				{
					_crewman.OverrideApparentRotation = null;
					_crewLoc.RotationChanged -= OnRotationChanged;
				}

				pcj._unusedCrewLocations.Add(_crewLoc);
			}

			private void OnLocationChanged(object sender, EventArgs e)
			{
				_crewman.OverrideApparentLocation = _crewLoc.Location;
			}

			private void OnRotationChanged(object sender, EventArgs e)
			{
				_crewman.OverrideApparentRotation = _crewLoc.Rotation;
			}
		}

		/// <summary>
		/// A crewman with null priority is returned at once. Otherwise the lowest priority is kept,
		/// and a later crewman with equal priority replaces it only when stationed at
		/// preferDestIndex. With priorities 3 at index 0, 3 at index 1 and 5, preferring 1 picks
		/// the second; a preference no crewman matches keeps the first.
		/// </summary>
		private CrewSoul GetLowestPriorityArrivedCrew(int preferDestIndex)
		{
			CrewSoul worstCrew = null;
			int worstPriority = int.MaxValue;
			foreach (var crewman in _arrivedCrew)
			{
				if (GetPriority(crewman) is int priority)
				{
					if (priority < worstPriority || (priority == worstPriority && _crewDestinationIndexes.TryGetValue(crewman, out int crewmanDestIndex) && crewmanDestIndex == preferDestIndex))
					{
						worstCrew = crewman;
						worstPriority = priority;
					}
				}
				else
				{
					return crewman;
				}
			}

			return worstCrew;
		}

		/// <summary>
		/// Null means the crewman will not operate this part.
		/// </summary>
		public override int? GetBaseRolePriority(Role role)
		{
			// Crew without a home ship have no role, and no priority for operating parts.
			if (role == null)
				return null;
			// Roles without an entry for the part's priority key fall back to the rules' default.
			if (role.Priorities.TryGetValue(_partCrew.Rules.PriorityKey, out int priority) == false)
				priority = _partCrew.Rules.DefaultPriority;

			if (priority <= 0)
				return null;

			// Met here means unmet for less than the abandon delay, so crew keep their priority
			// for a while after a prerequisite fails. Missing only the high-priority prerequisite
			// subtracts 10000, turning 50 into -9950.
			if (ArePrerequisitesMet)
			{
				if (AreHighPriorityPrerequisitesMet)
					return priority;
				else
					return priority - 10000;
			}

			return null;
		}

		protected override int GetTypeIntegrityHash()
		{
			return 543256;
		}
	}

	/// <summary>
	/// Reserves an amount on an ammo storage's pending pick-up counter and gives it back on Clear.
	/// Being a struct, each copy keeps its own supplier and amount, so clearing one copy subtracts
	/// the amount while another copy still records it.
	/// </summary>
	internal struct ScheduledAmmoPickUp
	{
		public BaseAmmoStorage AmmoSupplier { get; private set; }
		public int Amount { get;private set; }

		/// <summary>
		/// Any earlier reservation is released first, so rescheduling replaces the amount rather
		/// than adding to it; scheduling 5 and then 3 leaves the counter 3 higher than before.
		/// </summary>
		public void Schedule(BaseAmmoStorage ammoSupplier, int amount)
		{
			if (ammoSupplier == null)
				throw new ArgumentNullException(nameof(ammoSupplier));
			if (amount <= 0)
				throw new ArgumentOutOfRangeException(nameof(amount));

			Clear();

			AmmoSupplier = ammoSupplier;
			AmmoSupplier.ScheduledAmmoPickUp += amount;
			Amount = amount;
		}

		public void Clear()
		{
			if (AmmoSupplier != null)
			{
				AmmoSupplier.ScheduledAmmoPickUp -= Amount;
				AmmoSupplier = null;
				Amount = 0;
			}
		}

		/// <summary>
		/// Subtracts the reserved amount without touching this struct's fields; disposing the
		/// returned value adds it back, so a using block lifts the reservation only for its body.
		/// Each Dispose adds the amount again, so dispose once.
		/// </summary>
		public readonly TemporaryCancelReverter CancelTemporary()
		{
			if (AmmoSupplier != null)
				AmmoSupplier.ScheduledAmmoPickUp -= Amount;

			return new TemporaryCancelReverter(AmmoSupplier, Amount);
		}

		public readonly struct TemporaryCancelReverter : IDisposable
		{
			private readonly BaseAmmoStorage _ammoSupplier;
			private readonly int _amount;

			public TemporaryCancelReverter(BaseAmmoStorage ammoSupplier, int amount)
			{
				_ammoSupplier = ammoSupplier;
				_amount = amount;
			}

			public void Dispose()
			{
				if (_ammoSupplier != null)
					_ammoSupplier.ScheduledAmmoPickUp += _amount;
			}
		}
	}
}
