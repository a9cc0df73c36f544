/*
 * Lets callers treat a live Ship and a StasisSpawner as one value type: each instance wraps
 * exactly one of them, and every member checks Ship first and falls back to the spawner. Position,
 * allegiance, crew and resource operations are forwarded to whichever one is present. Spawner
 * paths only reach crew and resources when the spawner is a StasisShipSpawner with a
 * ResourcesMemory; otherwise they report 0. GetInSim finds either kind by ObjectID, and
 * ExistsInSim checks whether the wrapped object is still the one registered in the sim.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career.TradeRoutes;
using Garvetix.Resources;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;

namespace Garvetix.Ships
{
    /// <summary>
    /// A wrapper around <see cref="Ship"/> and <see cref="StasisSpawner"/> that handles some common
    /// shared operations, since they're always used as one of those two objects, or maybe
    /// a list of them, and we want some common interface between them.
    /// </summary>
    readonly record struct MetaShip : IEquatable<MetaShip>
    {
        /// <summary>
        /// Instances made through the constructors or the implicit conversions have exactly one of
        /// Ship and Spawner non-null. A default MetaShip has both null, and its members that read
        /// Spawner directly would throw.
        /// </summary>
        public Ship Ship { get; }
        public StasisSpawner Spawner { get; }

        /// <summary>
        /// For a spawner this is the reserved ObjectID, which is the key that GetInSim and
        /// ExistsInSim look it up under in sim.Stasis.
        /// </summary>
        public ObjectID UniqueID => Ship?.UniqueID ?? Spawner.ReservedObjectID;

        public Vector2 DetWorldCenter => Ship?.DetWorldCenter ?? Spawner.Location;

        /// <summary>
        /// A spawner has no extent here, so it gets a circle built from its location alone.
        /// </summary>
        public Circle DetWorldBoundingCircle => Ship?.DetWorldBoundingCircle ?? new(Spawner.Location);

        public int PlayerIndex
        {
            get => Ship?.Metadata.PlayerIndex ?? Spawner.ObjectAllegiance;
            // Writes go either to the ship's metadata or to the spawner's allegiance, never to
            // both.
            set
            {
                if (Ship != null)
                {
                    Ship.Metadata.PlayerIndex = value;
                }
                else
                {
                    Spawner.ObjectAllegiance = value;
                }
            }
        }

        /// <summary>
        /// With no Ship to ask, a spawner always reports true.
        /// </summary>
        public bool IsSignificant => Ship?.IsSignificant ?? true;

        /// <summary>
        /// Falls back to 0 when the spawner isn't a StasisShipSpawner or has no ResourcesMemory.
        /// CrewCapacity also gives 0 in that case, so RemainingCrewCapacity is 0 as well.
        /// </summary>
        public int CrewCount => Ship?.Crew.Assigned.Count ??
                                (Spawner as StasisShipSpawner)?.ResourcesMemory?.CrewCount ?? 0;

        public int CrewCapacity => Ship?.Crew.TotalCrewCapacity ??
                                   (Spawner as StasisShipSpawner)?.ResourcesMemory?.CrewCapacity ?? 0;

        /// <summary>
        /// Example: a capacity of 10 with 7 crew gives 3.
        /// </summary>
        public int RemainingCrewCapacity => this.CrewCapacity - this.CrewCount;

        public MetaShip([NotNull] Ship ship)
        {
            if (ship is null)
            {
                throw new ArgumentNullException(nameof(ship));
            }

            Ship = ship;
            Spawner = null;
        }

        public MetaShip([NotNull] StasisSpawner spawner)
        {
            if (spawner is null)
            {
                throw new ArgumentNullException(nameof(spawner));
            }

            Ship = null;
            Spawner = spawner;
        }

        /// <summary>
        /// Looks up <paramref name="id"/> in the sim.
        /// First checks for a ship, then for a stasis ship with matching ID.
        /// </summary>
        public static MetaShip? GetInSim(SimRoot sim, ObjectID id)
        {
            if (sim is null) throw new ArgumentNullException(nameof(sim));

            // Live ships are checked before stasis, so if both held the ID, the live ship wins.
            var ship = sim.Ships[id];
            if (ship != null)
            {
                return new MetaShip(ship);
            }

            var stasisShip = sim.Stasis[id];
            if (stasisShip != null)
            {
                return new MetaShip(stasisShip);
            }

            // default here is a null MetaShip?, not a default-constructed MetaShip.
            return default;
        }

        public static MetaShip? GetInSim(SimRoot sim, ObjectID? id) => id != null ? GetInSim(sim, id.Value) : default;

        public bool ExistsInSim(SimRoot sim)
        {
            if (Ship != null)
            {
                return Ship.ExistsInSim(sim);
            }
            else
            {
                // This compares references, not just presence: if the ID now maps to a different
                // spawner, this one no longer counts as existing.
                return ReferenceEquals(sim.Stasis[this.Spawner.ReservedObjectID], this.Spawner);
            }
        }

        public int AddResources(ID<ResourceRules> resourceType, int amount)
        {
            if (Ship != null)
            {
                return Ship.Resources.AddResources(resourceType, amount);
            }
            else
            {
                // Spawners that aren't StasisShipSpawners, or that lack a ResourcesMemory, accept
                // nothing and return 0.
                return (Spawner as StasisShipSpawner)?.ResourcesMemory?.AddResources(resourceType, amount) ?? 0;
            }
        }

        public int RemoveResources(ID<ResourceRules> resourceType, int amount)
        {
            if (Ship != null)
            {
                return Ship.Resources.RemoveResources(resourceType, amount);
            }
            else
            {
                return (Spawner as StasisShipSpawner)?.ResourcesMemory?.RemoveResources(resourceType, amount) ?? 0;
            }
        }
    
        public void GetTotalTradeResources(TradeRoutesRules rules, Dictionary<ID<ResourceRules>, int> resources, Dictionary<ID<ResourceRules>, int> capacities)
        {
            if (rules is null) throw new ArgumentNullException(nameof(rules));
            if (resources is null) throw new ArgumentNullException(nameof(resources));
            if (capacities is null) throw new ArgumentNullException(nameof(capacities));

            if (Ship != null)
            {
                // Total capacity is stored under the default resource ID key. Dictionary.Add
                // throws on a duplicate key, so both dictionaries must start without these keys,
                // and StationResourceTradeDeltas must not repeat a resource type.
                capacities.Add(default, Ship.Resources.GetCapacityTotal(null, true, true, true, null, MPValueType.Confirmed));
                foreach (var stationTrade in rules.StationResourceTradeDeltas)
                {
                    resources.Add(stationTrade.ResourceType, Ship.Resources.GetResourceTotal(stationTrade.ResourceType, true, false, false, false, false, MPValueType.Confirmed));
                    capacities.Add(stationTrade.ResourceType, Ship.Resources.GetCapacityTotal(stationTrade.ResourceType, false, false, true, null, MPValueType.Confirmed));
                }
            }
            else
            {
                (Spawner as StasisShipSpawner)?.ResourcesMemory?.GetTotalResources(resources, capacities);
            }
        }

        public int AddCrew(Queue<CrewSoul> souls)
        {
            if (souls is null) throw new ArgumentNullException(nameof(souls));

            if (Ship != null)
            {
                // Never spawns more than the free slots. Example: 2 free slots and 5 souls spawns
                // 2 and returns 2.
                var amountSpawned = Mathx.Min(Ship.Crew.RemainingCrewCapacity, souls.Count);
                Ship.Crew.CreateCrewsAtRandomParts(amountSpawned, souls);
                return amountSpawned;
            }
            else
            {
                // Dequeues lazily, so souls leave the queue only as far as ResourcesMemory.AddCrew
                // enumerates them. Without a StasisShipSpawner memory, the queue is left untouched
                // and 0 is returned.
                static IEnumerable<uint> ExtractSeeds(Queue<CrewSoul> souls)
                {
                    while (souls.TryDequeue(out var soul))
                    {
                        yield return soul.AppearanceSeed;
                    }
                }
                return (Spawner as StasisShipSpawner)?.ResourcesMemory?.AddCrew(ExtractSeeds(souls)) ?? 0;
            }
        }

        public int RemoveCrew(int amount, Queue<CrewSoul> soulCache = null)
        {
            if (Ship != null)
            {
                var originalAmount = amount;
                // Takes crew from the end of Assigned until amount reaches 0 or no crew remain.
                // Example: asking for 5 with 2 assigned leaves amount at 3 and returns 2.
                for (; amount > 0 && Ship.Crew.Assigned.Count > 0; amount--)
                {
                    var crew = Ship.Crew.Assigned[Ship.Crew.Assigned.Count - 1];
                    crew.Delete(false);
                    // Removed crew are kept in soulCache when one is given; passing null discards
                    // them.
                    soulCache?.Enqueue(crew);
                }
                return originalAmount - amount;
            }
            else
            {
                return (Spawner as StasisShipSpawner)?.ResourcesMemory?.RemoveCrew(amount, soulCache) ?? 0;
            }
        }

        /// <summary>
        /// Both conversions run the constructors, so converting null throws ArgumentNullException.
        /// </summary>
        public static implicit operator MetaShip(Ship ship) => new MetaShip(ship);

        public static implicit operator MetaShip(StasisSpawner spawner) => new MetaShip(spawner);
    }
}
