/*
 * A crew job that sends crew to a part, which may be on the job's own ship or another, and applies
 * the crew's salvage hit effects to it on a cooldown until it is destroyed, as salvage or as
 * deconstruction. A static weak table maps each part to every SalvageJob registered for it; a job
 * enters it when added to a ship and leaves it on removal, and crew counts, spot reservations and
 * nugget hand-out all read across that list. Each assigned crew member reserves one cell of a grid
 * laid over the part's rectangle, scaled by the ship scale. When a hit destroys the part, the
 * nuggets spawned by that hit are turned into transfer jobs for the auto-collecting jobs and, for
 * deconstruction, registered with the construction manager.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Garvetix.Simulation.HitEffects;
using Garvetix.Resources;
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Pooling;
using Halfling.Timing;
using IntRect = Halfling.Geometry.IntRect;

namespace Garvetix.Ships.Crew.Jobs
{
	/// <summary>
	/// Also acts as an ITarget by forwarding target queries to the salvaged part.
	/// </summary>
	[TrackMultipleReferences]
	class SalvageJob : Job,
		IGenericSerializable, IGenericContentDeserializable, ITarget
	{
		/// <summary>
		/// Used as key for representing the salvage job in priority number configuration.
		/// Never use as actual part or some similar.
		/// </summary>
		public static readonly ID<PartComponentRules> FakeSalvageComponentID = new ID<PartComponentRules>("SalvageJob");

		/// <summary>
		/// Used as key for representing the deconstruct job in priority number configuration.
		/// Never use as actual part or some similar.
		/// </summary>
		public static readonly ID<PartComponentRules> FakeDeconstructComponentID = new ID<PartComponentRules>("DeconstructJob");

		/// <summary>
		/// The part being worked on; its Ship can differ from the job's Ship, and destinations are
		/// built on the part's ship.
		/// </summary>
		public Part SalvagePart { get; }

		/// <summary>
		/// The confirmed value decides IsNonActive and whether this job's crew and spots count for
		/// other jobs on the same part; the displayed value is read by GetFinished.
		/// </summary>
		public MPValue<bool> Enabled { get; set; }

		/// <summary>
		/// The worked part is exposed through SalvagePart instead of the base Part.
		/// </summary>
		public override Part? Part => null;

		/// <summary>
		/// One crew member per salvage grid cell, minus crew already held by other
		/// confirmed-enabled jobs on the same part, never below zero.
		/// </summary>
		public override int DesiredCrew
		{
			get
			{
				// A destroyed or removed part asks for no crew.
				if (!SalvagePart.ExistsInSim(Sim)) { return 0; }

				int _GetOtherJobsAssignedCount()
				{
					int v = 0;

					if (s_jobsByPart.TryGetValue(SalvagePart, out var jobs))
					{
						for (int i = 0; i < jobs.Count; i++)
						{
							var j = jobs[i];
							// This job's own crew is not subtracted, so the count reflects the
							// cells this job may still fill.
							if (j == this) { continue; }

							if (j.Enabled.Confirmed)
							{
								v += j.AssignedCrew.Count;
							}
						}
					}

					return v;
				}

				var rect = GetSalvageGridRect(SalvagePart.PhysicalRect);
				// Example: a 2x3 part on a ship with scale 2 gives a 4x6 grid of 24 cells; with 5
				// crew on another enabled job the result is 19, and with 30 it clamps to 0.
				return Mathx.Max(rect.Area - _GetOtherJobsAssignedCount(), 0);
			}
		}

		public override NonContiguousCrewSearchMode AllowNonContiguousCrewSearch
			=> NonContiguousCrewSearchMode.EnabledWithoutAirlock;

		/// <summary>
		/// Reset to Time.MinValue by Cancel.
		/// </summary>
		public Time PlayerTimeIssued { get; set; } = Time.MinValue;

		/// <summary>
		/// Its confirmed value is passed as autoCancel to every transfer job created in
		/// OnPartSalvaged.
		/// </summary>
		public MPValue<bool> AutoCancel { get; set; }

		/// <summary>
		/// Selects hit-effect flags, priority keys, job name, helper-ship search and nugget
		/// registration.
		/// </summary>
		public bool IsDeconstruction { get; }

		public override bool IsNonActive => !Enabled.Confirmed;

		public override bool IsLowPriority => true;

		// Each crew member reserves its own salvage spot as soon as it is assigned.
		private readonly Dictionary<CrewSoul, IntVector2> _crewSalvageDests = new Dictionary<CrewSoul, IntVector2>();

		/// <summary>
		/// Null means nuggets from this part are never auto-collected by this job.
		/// </summary>
		private readonly HashSet<ID<ResourceRules>>? _autoCollectResourceTypes;

		/// <summary>
		/// Shared by all crew of this job, so hits are paced per job, not per crew member; it
		/// starts at zero, so the first arrival hits at once.
		/// </summary>
		Time _salvageHitEffectsCooldownRemaining;

		/// <param name="autoCollectResourceTypes">
		/// May be <c>null</c>.
		/// Will become owned by this instance.
		/// </param>
		public SalvageJob(Part salvagePart,
			HashSet<ID<ResourceRules>>? autoCollectResourceTypes,
			bool autoCancel,
			bool isDeconstruction,
			MPValue<bool> enabled)
		{
			if (salvagePart == null) { throw new ArgumentNullException(nameof(salvagePart)); }

			SalvagePart = salvagePart;
			_autoCollectResourceTypes = autoCollectResourceTypes;
			AutoCancel = new MPValue<bool>(autoCancel);
			IsDeconstruction = isDeconstruction;
			Enabled = enabled;
		}

		/// <summary>
		/// Loaded jobs always start enabled; absent optional fields fall back to null and false
		/// before reservations and crew are read.
		/// </summary>
		[GenericConstructor]
		protected SalvageJob(GenericSerialReader reader)
			: this(
				salvagePart: reader.ReadFromPath<Part>("SalvagePart")!,
				autoCollectResourceTypes: reader.ReadOptionalFromPath<HashSet<ID<ResourceRules>>>("AutoCollectResourceTypes", defaultValue: null),
				autoCancel: reader.ReadOptionalFromPath<bool>("AutoCancel", false),
				isDeconstruction: reader.ReadOptionalFromPath<bool>("IsDeconstruction", false),
				enabled: new MPValue<bool>(true))
		{
			((IGenericContentDeserializable)this).ReadContentFrom(reader, null, null);
		}

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// Returns true when the job should end; the sight and distance checks are made against the
		/// job's own Ship and team.
		/// </summary>
		public bool GetFinished(bool checkSightAndDist)
		{
			// Don't cancel it if it is disabled, but pending confirmation.
			if (!Enabled.Confirmed && !Enabled.Displayed)
			{
				return true;
			}
			if (!SalvagePart.ExistsInSim(Sim))
			{
				return true;
			}
			if (checkSightAndDist)
			{
				if (!SalvagePart.IsWithinSightOfTeam(Ship.Metadata.Team))
				{
					return true;
				}
				// Measured from the part's center to the ship's bounding circle.
				if (SalvagePart.DetWorldCenter.DistanceTo(Ship.DetWorldBoundingCircle) > GameApp.Rules.Crew.LoseHomeShipWarningDistance)
				{
					return true;
				}
			}

			return false;
		}

		public override bool IsValidFor(CrewSoul crew)
		{
			// We don't check if the crew knows the whereabouts of the part, otherwise it would disappear again if
			// your crew leaves, which wouldn't make sense.

			bool _IsCrewOfConstructionHelperShip()
				=> crew.HomeShip is { } hs && Sim.Mode.CanShipHelpWithConstruction(hs, Ship);

			// Allow crew that is not of the ship with the job only when it is deconstruction job
			// and only if the crew's ship can help with construction.
			if (crew.HomeShip != Ship && (!IsDeconstruction || !_IsCrewOfConstructionHelperShip()))
			{
				return false;
			}

			// Crew that is already carrying a resource can't salvage.
			if (crew.CarriedResource.Quantity > 0)
			{
				return false;
			}

			if (!SalvagePart.ExistsInSim(Sim))
			{
				return false;
			}
			if (!SalvagePart.Rules.IsCrewSalvageable)
			{
				return false;
			}
			if (crew.HomeShip != null && crew.HomeShip.Ftl.IsPreparingToJump)
			{
				return false;
			}
			// Measured to the crew's own home ship, which for a helper ship differs from the job's
			// Ship.
			if (crew.HomeShip != null && SalvagePart.DetWorldCenter.DistanceTo(crew.HomeShip.DetWorldBoundingCircle)
				> GameApp.Rules.Crew.LoseHomeShipWarningDistance)
			{
				return false;
			}

			// If the crew is already doing this job, make sure the job has already registered assigning..
			if (crew.Job == this && !_crewSalvageDests.ContainsKey(crew))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Aims at the center of the crew's reserved cell on the part's ship, reached within the
		/// crew's salvage distance; the crew must hold a reservation.
		/// </summary>
		public override Destination GetDestination(CrewSoul crew)
			=> new Destination(SalvagePart.Ship, GetLocalSalvageDest(_crewSalvageDests[crew]),
				distance: crew.Rules.SalvageDistance);

		/// <summary>
		/// Searches outward from the part's physical center; for deconstruction the extra ship list
		/// is handed to GetNearbyConstructionHelperShips, matching IsValidFor, which admits
		/// helper-ship crew only on deconstruction.
		/// </summary>
		public override bool GetSearchOrigin(out Destination? origin, out float distanceToOrigin,
			List<Ship>? additionalSearchShips)
		{
			if (!SalvagePart.ExistsInSim(Sim))
			{
				origin = null;
				distanceToOrigin = 0;
				return false;
			}
			else
			{
				origin = new Destination(SalvagePart.DetWorldPhysicalCenter);
				distanceToOrigin = 0;

				if (IsDeconstruction)
				{
					GetNearbyConstructionHelperShips(Ship, additionalSearchShips);
				}

				return true;
			}
		}

		/// <summary>
		/// Called for crew at the part; does at most one hit per cooldown and then picks the crew's
		/// next destination.
		/// </summary>
		public override void OnCrewArrived(CrewSoul crew, Time dt, out Destination newDest)
		{
			if (!SalvagePart.Rules.IsCrewSalvageable || !SalvagePart.ExistsInSim(Sim))
			{
				newDest = default;
				return;
			}

			// Records whether this call set DontKill, so the flag is cleared again after the hit
			// and does not stay on the part.
			bool tempDontKill = false;
			if (IsDeconstruction)
			{
				// Keep the part from being destroyed unless full deconstruction is allowed.
				bool enoughCrewToAllowDeconstruct = SalvagePart.Ship.OptionalConstructionManager?.AllowFullDeconstruction(SalvagePart) == true;
				if (!enoughCrewToAllowDeconstruct)
				{
					SalvagePart.Flags |= PartFlags.DontKill;
					tempDontKill = true;
				}
			}
			// Example with a 0.5 interval and dt 0.2: 0 becomes -0.2 and hits, rising to 0.3; next
			// tick 0.1, no hit; next -0.1 hits and becomes 0.4, so leftover time carries over.
			_salvageHitEffectsCooldownRemaining -= dt;
			if (_salvageHitEffectsCooldownRemaining <= Time.Zero)
			{
				// The hit lands at the world position of the crew's reserved cell center.
				var pos = SalvagePart.Ship.DetTransformPointToWorld(GetLocalSalvageDest(_crewSalvageDests[crew]));
				using (var effectParams = HitEffectParams.Alloc(Sim, pos))
				{
					effectParams.HitPart = SalvagePart;
					effectParams.HitShip = SalvagePart.Ship;
					effectParams.CurrentActionSourcePlayer = crew.PlayerIndex;
					effectParams.SourceShip = crew.HomeShip;
					effectParams.SourcePlayerIndex = crew.PlayerIndex;
					effectParams.TargetShip = SalvagePart.Ship;

					if (IsDeconstruction)
					{
						effectParams.Flags |= HitEffectFlags.IsDeconstruction;
					}
					else
					{
						effectParams.Flags |= HitEffectFlags.DontSpawnUnderlying;
					}

					var salvagedShip = SalvagePart.Ship;
					// Nuggets spawned by this hit are those from this index onward, which
					// OnPartSalvaged walks.
					int oldNuggets = Sim.Nuggets.Count;
					crew.Rules.SalvageHitEffects.DoEffect(effectParams);
					// The hit that takes the part apart hands its nuggets to the salvage
					// orders that collect them.
					if (SalvagePart.IsDestroyed)
					{
						OnPartSalvaged(Sim, SalvagePart, salvagedShip, oldNuggets);
					}

					// Adding rather than assigning keeps the overshoot from the previous
					// countdown.
					_salvageHitEffectsCooldownRemaining += crew.Rules.SalvageHitEffectsInterval;
				}
			}
			if (tempDontKill)
			{
				SalvagePart.Flags &= ~PartFlags.DontKill;
			}

			// Runs on every arrival tick, whether or not a hit happened.
			crew.SpaceCrew.RenewSalvageBeams(SalvagePart);

			// If directly assigned to us, stay assigned until we are revoked.
			if (crew.Job != this)
			{
				// Crew that reached this part under another job are sent to that job's
				// destination, or to none.
				newDest = crew.Job?.GetDestination(crew) ?? default;
				return;
			}

			// A destroyed part sends the crew nowhere further.
			if (SalvagePart.IsDestroyed)
			{
				newDest = default;
				return;
			}

			newDest = GetDestination(crew);
		}

		/// <summary>
		/// Looks up the role's priority under the ship's associated part name paired with the fake
		/// component ID; a missing rule, null role or missing entry falls back to the ship default.
		/// Any value of zero or less yields null.
		/// </summary>
		public override int? GetBaseRolePriority(Role? role)
		{
			int v;
			if (IsDeconstruction)
			{
				if (Ship.Rules.AssociateDeconstructJobWithPart is { } dName)
				{
					var key = new PriorityKey(dName, FakeDeconstructComponentID);
					if (role is null || !role.Priorities.TryGetValue(key, out v))
					{
						v = Ship.Rules.DefaultDeconstructPriority;
					}
				}
				else
				{
					v = Ship.Rules.DefaultDeconstructPriority;
				}
			}
			else
			{
				if (Ship.Rules.AssociateSalvageJobWithPart is { } sName)
				{
					var key = new PriorityKey(sName, FakeSalvageComponentID);
					if (role is null || !role.Priorities.TryGetValue(key, out v))
					{
						v = Ship.Rules.DefaultSalvagePriority;
					}
				}
				else
				{
					v = Ship.Rules.DefaultSalvagePriority;
				}
			}

			return v > 0 ? v : null;
		}

		/// <summary>
		/// The part's localized name is escaped for XML before being formatted in.
		/// </summary>
		public override string GetJobName(CrewSoul c)
		{
			if (IsDeconstruction)
			{
				return Strings.FormatText("Jobs/DeconstructFmt", StringTools.EscapeForXml(SalvagePart.Rules.NameKey.Text));
			}
			else
			{
				return Strings.FormatText("Jobs/SalvageFmt", StringTools.EscapeForXml(SalvagePart.Rules.NameKey.Text));
			}
		}

		/// <summary>
		/// The confirmed cancel (<paramref name="returnResources"/>) releases the crew at once, so
		/// they take back what they carry, and disables the job; the preview only shows it
		/// disabled.
		/// </summary>
		public void Cancel(bool returnResources)
		{
			if (returnResources)
			{
				// Each pass removes the last entry until the list is empty.
				while (AssignedCrew.Count > 0)
				{
					UnassignCrew(AssignedCrew[^1]);
				}

				Enabled = new MPValue<bool>(false);
			}
			else
			{
				// Only the displayed value turns false; the confirmed value is kept, so
				// GetFinished lets the job go on running.
				Enabled = new MPValue<bool>(false, Enabled.Confirmed);
			}

			PlayerTimeIssued = Time.MinValue;
		}

		/// <summary>
		/// With no condition and activeOnly false, any registered job counts, even a disabled one;
		/// otherwise the first job passing both filters does.
		/// </summary>
		public static bool HasSalvageJob(Part part, Predicate<SalvageJob>? condition = null, bool activeOnly = true)
		{
			if (s_jobsByPart.TryGetValue(part, out var jobs))
			{
				if (condition != null || activeOnly)
				{
					for (int i = 0; i < jobs.Count; i++)
					{
						if (activeOnly && jobs[i].IsNonActive) { continue; }

						if (condition == null || condition(jobs[i]))
						{
							return true;
						}
					}
				}
				else
				{
					return jobs.Count > 0;
				}
			}

			return false;
		}

		/// <summary>
		/// The active-only result is a lazy filter over the live list, so it reflects the list at
		/// enumeration time; the unfiltered result is that list itself.
		/// </summary>
		public static IEnumerable<SalvageJob> GetSalvageJobs(Part part, bool activeOnly = true)
		{
			if (s_jobsByPart.TryGetValue(part, out var jobs))
			{
				if (activeOnly)
				{
					return jobs.Where(sj => !sj.IsNonActive);
				}
				else
				{
					return jobs;
				}
			}
			else
			{
				return Enumerable.Empty<SalvageJob>();
			}
		}

		/// <summary>
		/// Hands each new nugget to the active jobs on the part in a random order drawn from the
		/// simulation's random source, creating confirmed transfer jobs and deconstruction
		/// registrations.
		/// </summary>
		public static void OnPartSalvaged(SimRoot sim, Part salvagedPart, Ship salvagedShip, int oldNuggets)
		{
			if (!s_jobsByPart.TryGetValue(salvagedPart, out var jobs))
			{
				return;
			}

			// A pooled snapshot of the active jobs, so shuffling never reorders the registry list;
			// it is returned when the method ends.
			using var salvageJobs = TempList<SalvageJob>.Alloc(jobs.Where(sj => !sj.IsNonActive));

			for (int nuggetInd = oldNuggets; nuggetInd < sim.Nuggets.Count; nuggetInd++)
			{
				var nugget = sim.Nuggets[nuggetInd];

				// Reshuffled per nugget, so no job always gets the first pick.
				sim.Rand.RandomizeOrder(salvageJobs);
				foreach (var salvageJob in salvageJobs)
				{
					// Only jobs that auto-collect this resource type.
					if (salvageJob._autoCollectResourceTypes != null &&
						salvageJob._autoCollectResourceTypes.Contains(nugget.ResourceType))
					{
						var ship = salvageJob.Ship;

						// Force a path contiguity update first in case we're the salvaged ship.
						if (ship == salvagedShip)
						{
							ship.PathContiguity.UpdateContiguity();
						}

						// Pickups already expected for the nugget on this ship are subtracted, so
						// only the remainder is scheduled.
						int remainingAmount =
							nugget.Quantity - ship.Resources.GetAnticipatedPickUp(nugget, MPValueType.Confirmed);
						int remainingCapacity = ship.Resources.GetRemainingCapacity(
							nugget.ResourceType, includeUntypedStorages: true,
							includeAnticipatedDeliveries: true, includeAnticipatedPickups: true,
							valueType: MPValueType.Confirmed);
						// Example: 10 left and capacity 7; a sink taking 4 gets 4, leaving 6 and
						// 3; a next sink taking 5 gets min(5,3)=3, and the loop stops at zero
						// capacity.
						while (remainingAmount > 0 && remainingCapacity > 0)
						{
							var best = ship.Resources.GetBestReceivingSink(nugget,
								remainingAmount,
								MPValueType.Confirmed,
								out var capacity,
								allowDifferentShips: true,
								allowAirlockTraversal: false,
								excludeDeconstructionQueued: true);
							// No sink can take the nugget, so this job schedules nothing more for
							// it.
							if (best == null)
							{
								break;
							}
							capacity = Mathx.Min(capacity, remainingCapacity);
							int amount = Mathx.Min(remainingAmount, capacity);

							var job = ship.Resources.ManualResourceTransfer(
								nugget, best, amount, sticky: false, TradeType.None, pricePerResource: 0,
								autoCancel: salvageJob.AutoCancel.Confirmed, confirmed: true,
								ship.Jobs.AllocGlobalJobID());
							job.PlayerTimeIssued = App.Clock.Time;

							remainingAmount -= amount;
							remainingCapacity -= amount;
						}
					}

					// Register the nugget in deconstruction management of the job ship (which may be the
					// construction-assisting ship).
					if (salvageJob.IsDeconstruction)
					{
						salvageJob.Ship.ConstructionManager.RegisterDeconstructionNugget(nugget);
					}
				}
			}
		}

		Ship ITarget.Ship => ((ITarget)SalvagePart).Ship;
		Vector2 ITarget.DetWorldCenter => ((ITarget)SalvagePart).DetWorldCenter;
		Vector2 ITarget.WorldCenter => ((ITarget)SalvagePart).WorldCenter;
		Direction ITarget.DetWorldRotation => ((ITarget)SalvagePart).DetWorldRotation;
		Direction ITarget.WorldRotation => ((ITarget)SalvagePart).WorldRotation;
		Vector2 ITarget.WorldVelocity => ((ITarget)SalvagePart).WorldVelocity;
		Angle ITarget.AngularVelocity => ((ITarget)SalvagePart).AngularVelocity;
		Vector2 ITarget.WorldAcceleration => ((ITarget)SalvagePart).WorldAcceleration;
		Angle ITarget.AngularAcceleration => ((ITarget)SalvagePart).AngularAcceleration;
		Vector2 ITarget.WorldCenterOfMass => ((ITarget)SalvagePart).WorldCenterOfMass;
		float ITarget.LinearDrag => ((ITarget)SalvagePart).LinearDrag;
		float ITarget.AngularDrag => ((ITarget)SalvagePart).AngularDrag;
		int? ITarget.IsHiddenToSight => ((ITarget)SalvagePart).IsHiddenToSight;

		bool ITarget.CanBeAttackedBy(Ship ship, bool allowSelfTarget) => ((ITarget)SalvagePart).CanBeAttackedBy(ship, allowSelfTarget);
		bool ITarget.IsEnemiesWith(Ship ship) => ((ITarget)SalvagePart).IsEnemiesWith(ship);
		bool ITarget.IsWithinSightOfTeam(int team) => SalvagePart.IsWithinSightOfTeam(team);
		bool ITarget.IsWithinRadarOfTeam(int team) => ((ITarget)SalvagePart).IsWithinRadarOfTeam(team);
		/// <summary>
		/// Exists only while both the job and the part exist.
		/// </summary>
		bool ITarget.ExistsInSim(SimRoot? sim, bool allowNullSim)
			=> ExistsInSim(sim, allowNullSim) && ((ITarget)SalvagePart).ExistsInSim(sim, allowNullSim);

		bool ITarget.AlwaysTreatAsExplicitTarget => true;

		/// <summary>
		/// Reserves a random cell not held by any confirmed-enabled job on the part; an existing
		/// reservation, such as one read by ReadContentFrom, is kept. If every cell is taken, the
		/// crew gets no entry.
		/// </summary>
		protected sealed override void OnCrewAssigned(CrewSoul crew)
		{
			if (!_crewSalvageDests.ContainsKey(crew) && Ship != null)
			{
				s_jobsByPart.TryGetValue(SalvagePart, out var allJobs);

				bool _IsTileAssigned(IntVector2 tile)
				{
					if (allJobs != null)
					{
						// Use for here to avoid enumerator allocations.
						// ReSharper disable once ForCanBeConvertedToForeach
						for (int i = 0; i < allJobs.Count; i++)
						{
							var j = allJobs[i];
							if (j.Enabled.Confirmed && j._crewSalvageDests.ContainsValue(tile))
							{
								return true;
							}
						}
					}

					return false;
				}

				// Scans the scaled grid row by row; a 2x1 part at factor 2 yields 8 candidate
				// cells.
				using var unassignedSalvagePoints = TempList<IntVector2>.Alloc();
				var gridRect = GetSalvageGridRect(SalvagePart.PhysicalRect);
				for (int y = gridRect.Top; y < gridRect.Bottom; y++)
				{
					for (int x = gridRect.Left; x < gridRect.Right; x++)
					{
						var pt = new IntVector2(x, y);
						if (!_IsTileAssigned(pt))
						{
							unassignedSalvagePoints.Add(pt);
						}
					}
				}

				if (unassignedSalvagePoints.Count > 0)
				{
					// Drawn with the job ship's random source.
					var pt = Ship.Rand.SelectElement(unassignedSalvagePoints);
					_crewSalvageDests.Add(crew, pt);
				}
			}
		}

		protected sealed override void OnCrewUnassigned(CrewSoul crew)
		{
			// Frees the cell for other crew and jobs.
			_crewSalvageDests.Remove(crew);
		}

		protected override int GetTypeIntegrityHash() => 3409572;

		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker,
			System.Reflection.MemberInfo? member)
		{
			writer.WriteToPath("SalvagePart", SalvagePart);
			// Written only when present, matching the null default used on load.
			if (_autoCollectResourceTypes != null)
			{
				writer.WriteToPath("AutoCollectResourceTypes", _autoCollectResourceTypes);
			}
			writer.WriteToPath("AutoCancel", AutoCancel);
			writer.WriteToPath("IsDeconstruction", IsDeconstruction);

			writer.WriteToPath("CrewSalvageDests", _crewSalvageDests);

			WriteAssignedCrew(writer);
		}

		void IGenericContentDeserializable.ReadContentFrom(GenericSerialReader reader,
			ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
		{
			// Reservations are read before assigned crew, so OnCrewAssigned finds them and keeps
			// them.
			if (reader.HasValueAt("CrewSalvageDests"))
			{
				reader.ReadContentFromPath("CrewSalvageDests", _crewSalvageDests);
			}

			ReadAssignedCrew(reader);
		}

		protected override void OnAddedToShip()
		{
			// Creates the part's list on its first job; the table holds parts weakly, so an entry
			// goes once its part is no longer referenced.
			var list = s_jobsByPart.GetValue(SalvagePart, _ => new List<SalvageJob>());
			list.Add(this);
		}

		protected override void OnRemovingFromShip()
		{
			if (s_jobsByPart.TryGetValue(SalvagePart, out var jobs))
			{
				// The list stays in the table even when it becomes empty.
				jobs.Remove(this);
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		int GetSalvageGridFactor()
			=> Mathx.Max((int)Mathx.Floor(SalvagePart.Ship.Rules.ShipScale), 1);

		/// <summary>
		/// Scales position and size alike: a rect at (1,2) sized 3x1 at factor 2 becomes (2,4)
		/// sized 6x2, 12 cells.
		/// </summary>
		IntRect GetSalvageGridRect(IntRect partRect)
		{
			int factor = GetSalvageGridFactor();

			partRect.X *= factor;
			partRect.Y *= factor;
			partRect.Width *= factor;
			partRect.Height *= factor;

			return partRect;
		}

		/// <summary>The middle of a salvage grid spot, in ship coordinates.</summary>
		Vector2 GetLocalSalvageDest(IntVector2 gridPos)
		{
			// Example: cell (3,5) at factor 2 gives (1.75, 2.75) in ship coordinates.
			float factor = GetSalvageGridFactor();
			return new Vector2((gridPos.X + 0.5f) / factor, (gridPos.Y + 0.5f) / factor);
		}

		protected override bool OverrideExclusiveAssignment() => true;

		/// <summary>
		/// Shared across all ships; keys are held weakly.
		/// </summary>
		private static readonly ConditionalWeakTable<Part, List<SalvageJob>> s_jobsByPart
			= new ConditionalWeakTable<Part, List<SalvageJob>>();
	}
}
