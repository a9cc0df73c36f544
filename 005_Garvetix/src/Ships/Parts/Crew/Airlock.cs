using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Roles;
using Halfling;
using Halfling.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.Crew
{
    internal class Airlock : OperationalPartComponent, IResourceSink
    {
		#region Typed Properties
        public new AirlockRules Rules { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => Unsafe.As<AirlockRules>(base.Rules); }

        #endregion
        #region Local Variables

        /// <summary>
        /// Three weak registries (by ship, by part, and by path set) let crew code find airlocks
        /// without keeping ships, parts or path sets alive. Entries are added in OnOperational and
        /// removed in OnNonOperational.
        /// </summary>
        private static readonly ConditionalWeakTable<Ship, List<Airlock>> s_shipAirlocks = new();
        private static readonly ConditionalWeakTable<Part, Airlock> s_partAirlocks = new();
        private static readonly ConditionalWeakTable<ContiguousPathSet, List<Airlock>> s_pathSetAirlocks = new();

        #endregion

        public Vector2 LocalEnterExitPoint => Part.TransformPointFromRules(Rules.EnterExitPoint);
        public Vector2 DetWorldEnterExitPoint => Ship.DetTransformPointToWorld(LocalEnterExitPoint);
        public Vector2 VisualWorldEnterExitPoint => Ship.TransformPointToWorld(LocalEnterExitPoint);
		public Rect UITileRect => Rules.UITileRect is { } uiTileRect
            ? Part.Rules.GetShipRelativeRect(uiTileRect, Part.Location, Part.Rotation, Part.FlipX)
            : Part.PhysicalRect;

		public Airlock(AirlockRules rules)
			: base(rules)
        {
        }

        public void OnCrewEnter()
        {
            PlayOneShotMediaEffects(Rules.CrewEnterEffects);
        }

        public void OnCrewLeave()
        {
			PlayOneShotMediaEffects(Rules.CrewLeaveEffects);
		}

        /// <summary>
        /// Puts <paramref name="amount"/> of <paramref name="resourceType"/> out of the airlock as
        /// nuggets (at most the type's per-nugget quantity each) at its enter/exit point, each flung
        /// at a speed and a direction (from the airlock's facing) drawn from the rules' ranges, on
        /// top of the ship's motion there. A human player's nuggets belong to the player.
        /// </summary>
        private void EjectResources(ID<ResourceRules> resourceType, int amount)
        {
            // Important: Any possible callers of this method need to be verified as being thread-safe, with or without "EnqueueDeterministic".
            Sim.EnqueueDeterministic(Ship.UniqueID, () =>
            {
                var ship = Ship;
                var sim = ship?.Sim;
                if (sim == null)
                    return;
                int maxPerNugget = Mathx.Max(resourceType.GetResourceRules().MaxPerNugget, 1);
                var flags = ship.IsHumanPlayerShip ? NuggetFlags.BelongsToPlayer : NuggetFlags.None;
                Vector2 loc = ship.Physics.TransformPointToWorld(Part.TransformPointFromRules(Rules.EnterExitPoint));
                Vector2 shipVelocity = (ship.Physics.Body?.GetLinearVelocityFromWorldPoint(loc)).GetValueOrDefault();
                Direction facing = WorldPhysicsRotation;
                while (amount > 0)
                {
                    int quantity = Mathx.Min(amount, maxPerNugget);
                    amount -= quantity;
                    Direction dir = facing + (float)sim.Rand.Angle(Rules.NuggetEjectDirection);
                    Vector2 velocity = shipVelocity + Vector2.FromAngle(dir) * sim.Rand.Single(Rules.NuggetEjectVelocity);
                    sim.Nuggets.AddNugget(new Nugget(resourceType, quantity, loc, dir, flags, velocity));
                }
            });
        }

        #region Static Accessors

        /// <summary>
        /// All airlocks on this ship, operational or not.
        /// </summary>
        public static IEnumerable<Airlock> GetAllOnShip(Ship ship)
        {
            if (ship == null)
                throw new ArgumentNullException(nameof(ship));

            if (s_shipAirlocks.TryGetValue(ship, out var airlocks))
                return airlocks;
            else
                return Enumerable.Empty<Airlock>();
        }

        public static IEnumerable<Airlock> GetAllContiguousWith(Part part)
        {
            if (part == null)
                throw new ArgumentNullException(nameof(part));

            if (s_shipAirlocks.TryGetValue(part.Ship, out var airlocks))
            {
                for (int i = 0; i < airlocks.Count; i++)
                {
                    var airlock = airlocks[i];
                    if (airlock.Part.HasPathTo(part))
                        yield return airlock;
                }
            }
        }

        /// <summary>
        /// Gets all airlocks contiguous with the part at the given cell.
        /// </summary>
        public static IEnumerable<Airlock> GetAllContiguousWith(Part part, IntVector2 theirCell)
		{
			if (part == null)
				throw new ArgumentNullException(nameof(part));

			if (s_shipAirlocks.TryGetValue(part.Ship, out var airlocks))
			{
				for (int i = 0; i < airlocks.Count; i++)
				{
					var airlock = airlocks[i];
					if (airlock.Part.HasPathTo(part, theirCell))
						yield return airlock;
				}
			}
		}

		/// <summary>
		/// Returns an airlock on any part on the same ship as the input part, that has a physical path to the
		/// input part, and is the closest one by pathing heuristic (walkable cells away). Returns null if no such
		/// airlocks exist.
		/// </summary>
		public static Airlock GetNearestContiguousWith(Part part)
        {
            if (part == null)
                throw new ArgumentNullException(nameof(part));

            var ship = part.Ship;

            // Maybe we're standing directly on an airlock.
            foreach (var (p, _, _) in ship.Paths.SearchPartsFrom(part.Rect, useTraffic: false, ship.Rules.MaxPartSearchIterations))
            {
                if (GetOnPart(p) is { } airlock) return airlock;
            }

            // Look directly in the contiguous path set.
            foreach (var (pathSet, _) in ship.PathContiguity.SearchSetsFrom(part))
                if (s_pathSetAirlocks.TryGetValue(pathSet, out var u) && u.Count > 0) 
                    return u[0];

            // We weren't contiguous with any airlocks.
            return null;
        }

        /// <summary>
        /// Finds the nearest airlock that's somewhere on a ship, by how many walkable parts there are on the way to it.
        /// Pretty much the same logic as <see cref="GetNearestContiguousWith(Part)"/>, except this method operates on a cell instead of part.
        /// </summary>
        public static Airlock GetNearestContiguousWith(Ship ship, IntVector2 cell)
        {
            if (ship == null)
				throw new ArgumentNullException(nameof(ship));

			// Maybe we're standing directly on an airlock.
			foreach (var (p, _, _) in ship.Paths.SearchPartsFrom(cell, useTraffic: false, ship.Rules.MaxPartSearchIterations))
            {
                if (GetOnPart(p) is { } airlock) 
                    return airlock;
            }

            // Look directly in the contiguous path set.
            foreach (var (pathSet, _) in ship.PathContiguity.SearchSetsFrom(cell))
                if (s_pathSetAirlocks.TryGetValue(pathSet, out var u) && u.Count > 0)
                    return u[0];

            // We weren't contiguous with any airlocks.
            return null;
        }

        /// <summary>
        /// Finds the airlock on the ship with the shortest straight-line distance to the given world point.
        /// If 'contiguousWithPart' is specified, the airlock must have a pathing route to that part.
		/// If 'contiguousWithCell' is also given, a route to that part at that cell has to be available.
		/// </summary>
        public static Airlock GetNearestOnShip(Ship ship, Vector2 worldPoint, Part contiguousWithPart = null, IntVector2? contiguousWithCell = null)
        {
			// Without contiguousWithPart, any airlock qualifies.
			bool _CheckContiguity(Airlock a)
			{
				if (contiguousWithPart is not null)
				{
					return contiguousWithCell is { } c
						? a.Part.HasPathTo(contiguousWithPart, c)
						: a.Part.HasPathTo(contiguousWithPart);
				}

				return true;
			}

			Airlock closestAirlock = null;
            float closestDistSqrd = float.PositiveInfinity;

            if (s_shipAirlocks.TryGetValue(ship, out var airlocks))
            {
                for (int i = 0; i < airlocks.Count; i++)
                {
                    var airlock = airlocks[i];
                    var dist = airlock.Part.DetWorldCenter.DistanceSquaredTo(worldPoint);

                    // Each iteration, we need to check if the airlock is contiguous.
                    if (dist < closestDistSqrd 
                        && _CheckContiguity(airlock))
                    {
                        closestAirlock = airlock;
                        closestDistSqrd = dist;
                    }
                }
            }

            return closestAirlock;
        }

        /// <summary>
        /// Finds the airlock on ship 'onShip' that has the shortest straight-line distance to any point on ship 'toShip'.
        /// Optionally defines a part on 'onShip' or 'toShip' that has to be contiguous with the resulting airlock.
        /// </summary>
		public static Airlock GetNearestToShip(Ship onShip, Ship toShip, Part contiguousWithPart = null, IntVector2? contiguousWithCell = null)
            => GetNearestOnShip(onShip, toShip.DetWorldCenter, contiguousWithPart, contiguousWithCell);

        /// <summary>
        /// Tells whether there are any airlocks on this ship, operational or not.
        /// </summary>
        public static bool HasOnShip(Ship ship)
        {
            if (ship == null)
                throw new ArgumentNullException(nameof(ship));

            return s_shipAirlocks.TryGetValue(ship, out var airlocks) && airlocks.Count > 0;
        }

        public static bool HasContiguousWith(Part part)
        {
            if (part == null)
                throw new ArgumentNullException(nameof(part));

            // Null ship yields false rather than a lookup failure.
            if (part.Ship != null && s_shipAirlocks.TryGetValue(part.Ship, out var airlocks))
            {
                for (int i = 0; i < airlocks.Count; i++)
                {
                    var airlock = airlocks[i];
                    if (airlock.Part.HasPathTo(part))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tells whether there are any airlocks contiguous with the part at the given cell.
        /// </summary>
        public static bool HasContiguousWith(Part part, IntVector2 theirCell)
		{
			if (part == null)
				throw new ArgumentNullException(nameof(part));

			if (part.Ship != null && s_shipAirlocks.TryGetValue(part.Ship, out var airlocks))
			{
				for (int i = 0; i < airlocks.Count; i++)
				{
					var airlock = airlocks[i];
					if (airlock.Part.HasPathTo(part, theirCell))
						return true;
				}
			}

			return false;
		}

        /// <summary>
        /// Gets the airlock on the given part, or null if there isn't one.
        /// </summary>
        public static Airlock GetOnPart(Part part)
        {
            if (part == null)
                throw new ArgumentNullException(nameof(part));

            if (s_partAirlocks.TryGetValue(part, out var airlock))
                return airlock;
            else
                return null;
        }

        /// <summary>
        /// Gets all airlocks in the given path set.
        /// </summary>
        public static IEnumerable<Airlock> GetInPathSet(ContiguousPathSet set)
        {
            if (set == null)
                throw new ArgumentNullException(nameof(set));

            if (s_pathSetAirlocks.TryGetValue(set, out var airlocks))
                return airlocks;
            else
                return Enumerable.Empty<Airlock>();
        }

        /// <summary>
        /// Gets an arbitrary airlock from the given path set or returns null if there aren't any airlocks in it.
        /// </summary>
        public static Airlock GetAnyInPathSet(ContiguousPathSet set)
        {
            if (set == null)
                throw new ArgumentNullException(nameof(set));

            if (s_pathSetAirlocks.TryGetValue(set, out var airlocks) && airlocks.Count > 0)
                return airlocks[0];
            else
                return null;
        }

        #endregion

        #region IResourceSink Members
        
        /// <summary>
        /// Default type together with AllowMultipleReceivedTypes means any resource type is
        /// accepted.
        /// </summary>
        ID<ResourceRules> IResourceSink.ResourceType => default;

        bool IResourceSink.AllowMultipleReceivedTypes => true;

        bool IResourceSink.IncludeInShipDeltas => false;

        /// <summary>
        /// Capacity is unbounded because received resources are ejected, not stored.
        /// </summary>
        int IResourceSink.GetRemainingCapacity(ID<ResourceRules> resourceType, bool allowPreferredTypeMismatch) => int.MaxValue;

        Destination IResourceSink.GetDeliveryDestination(CrewSoul crew, Destination? pickupDest)
            => new Destination(Part, null);

		/// <remarks>
		/// For IResourceSink, you can only make it priority-based by using an airlock on the ship.
		/// </remarks>
		int? IResourceSink.GetBaseRolePriority(Role role, ID<ResourceRules> resourceType)
		{
			// With an associated part rule, the role's priority for the fake eject job on that
			// part is used if set. Otherwise DefaultEjectNuggetPriority applies.
			int priority = Ship.Rules.AssociateEjectNuggetJobWithPart is { } associatedPartRules
				? (role?.Priorities.TryGetValue(new PriorityKey(associatedPartRules, Ships.Crew.Jobs.ResourceTransferJob.FakeEjectJobComponentID), out var associatedPriority) == true
					? associatedPriority
					: Ship.Rules.DefaultEjectNuggetPriority)
				: Ship.Rules.DefaultEjectNuggetPriority; // No airlock to associate with, or no way to specify which one (Parts.rules/Parts.ship/AssociateEjectNuggetJobWithPart)

			// Zero or negative priority becomes null, so the sink gets no role priority.
			return priority > 0 ? priority : null;
		}
		int IResourceSink.GetSortPriority(bool externalDelivery, Game.Multiplayer.MPValueType valueType) => 0;

		int IResourceSink.ReceiveResources(ID<ResourceRules> resourceType, int amount, bool sticky, bool playSound)
		{
			// The ejection is only queued, yet the whole amount is reported as received
			// immediately.
			EjectResources(resourceType, amount);
			return amount;
		}
		#endregion

		protected sealed override void OnOperational()
		{
			// Add throws if this part already has a registered airlock.
			s_partAirlocks.Add(Part, this);

			// Make sure this airlock is in S_SHIP_AIRLOCKS associated with this ship.
			var airlocks = s_shipAirlocks.GetValue(Ship, static _ => new List<Airlock>());
			airlocks.Add(this);

			// Only path sets whose rect contains the enter/exit cell get this airlock, so crew are
			// matched to the walkable side of the door.
			var enterExitIPoint = Ships.Ship.GetCellFromShipLoc(LocalEnterExitPoint);

			// If this part is already connected to a non-null contiguous path set,
			// register that path set in S_PATH_SET_AIRLOCKS.
			if (Part.ContiguousPathSets != null)
			{
				foreach (var (set, rect) in Part.ContiguousPathSets)
				{
					if (rect.Contains(enterExitIPoint))
					{
						var localAirlocks = s_pathSetAirlocks.GetValue(set, static _ => new List<Airlock>());
						localAirlocks.Add(this);
					}
				}
			}

			// Whenever this part gets added to a path a set, register the new path set in S_PATH_SET_AIRLOCKS.
			Part.AddedToContiguousPathSet += OnPathSetAdded;

			// Whenever this part stops belonging in a path set, unregister that path set from S_PATH_SET_AIRLOCKS.
			Part.RemovedFromContiguousPathSet += OnPathSetRemoved;
		}

		protected sealed override void OnNonOperational()
		{
			// Removal order mirrors registration. A missing entry in any table throws, which flags
			// unmatched operational and non-operational calls.
			if (!s_partAirlocks.Remove(Part))
				throw new InvalidOperationException("Was not associated with a part.");
			else if (!s_shipAirlocks.TryGetValue(Ship, out var airlocks) || !airlocks.Remove(this))
				throw new InvalidOperationException("Wasn't associated with a ship.");

			var enterExitPoint = Ships.Ship.GetCellFromShipLoc(LocalEnterExitPoint);

			// If this part was connected to a non-null contiguous path set,
			// unregister that path set from S_PATH_SET_AIRLOCKS.
			if (Part.ContiguousPathSets != null)
			{
				foreach (var (set, rect) in Part.ContiguousPathSets)
				{
					if (rect.Contains(enterExitPoint))
					{
						if (!s_pathSetAirlocks.TryGetValue(set, out var localAirlocks) || !localAirlocks.Remove(this))
							throw new InvalidOperationException("Wasn't associated with a contiguous path set.");
					}
				}
			}

			// Unsubscribed after removal, so later path-set changes no longer touch the
			// registries.
			Part.AddedToContiguousPathSet -= OnPathSetAdded;
			Part.RemovedFromContiguousPathSet -= OnPathSetRemoved;
		}

		#region Event Handlers

		private void OnPathSetAdded(ContiguousPathSet set, IntRect rect)
        {
            var enterExitPoint = Ships.Ship.GetCellFromShipLoc(LocalEnterExitPoint);

            // Same cell test as OnOperational, so additions and removals stay paired per path set.
            if (rect.Contains(enterExitPoint))
            {
                var airlocks = s_pathSetAirlocks.GetValue(set, static _ => new List<Airlock>());
                airlocks.Add(this);
            }
        }

		private void OnPathSetRemoved(ContiguousPathSet set, IntRect rect)
        {
            var enterExitPoint = Ships.Ship.GetCellFromShipLoc(LocalEnterExitPoint);

			if (rect.Contains(enterExitPoint))
            {
                if (!s_pathSetAirlocks.TryGetValue(set, out var airlocks) || !airlocks.Remove(this))
                    throw new InvalidOperationException("Wasn't associated with the contiguous path set.");
            }
        }

        #endregion
    }
}
