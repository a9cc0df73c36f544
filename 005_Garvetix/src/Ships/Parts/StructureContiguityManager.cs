/*
 * Tracks whether a ship's parts still form one connected piece and splits the ship when they
 * don't. Each fixed update recomputes contiguity through the base class. When the ship is broken,
 * every set except the origin set moves to a new empty clone, along with its parts, doors, crew
 * and fires. Afterwards, stray jobs are unassigned, physics fixtures are rebuilt, and each new
 * ship takes over the old body's motion, decals, metadata and possibly its AI before the events
 * fire. WillRemainContiguousIfRemoved is a separate breadth-first query that changes nothing.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Doors;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Ships.Parts
{
    internal class StructureContiguityManager : CommonBaseContiguityManager<Part>
    {
        /// <summary>
        /// Raised once for each new ship after it is fully set up and marked contiguous, and before
        /// the game mode hears of the split.
        /// </summary>
        public event Action<Ship, /*newShip*/Ship> ShipSplit;

        /// <summary>
        /// Raised for each new piece once the parts, doors and crew have moved to it, before the
        /// crew's jobs are checked: listeners move what goes with the moved parts (jobs and the
        /// like) to the new ship.
        /// </summary>
        public event Action<Ship, /*newShip*/Ship> ShipSplitting;

        public StructureContiguityManager(Ship ship) : base(ship.Parts)
        {
            FixedUpdateBucket = 7;
        }

        /// <summary>
        /// Whether the ship would stay in one piece without <paramref name="part"/>: every part
        /// beside it (by physical rect) can still reach the others through parts other than it.
        /// </summary>
        public bool WillRemainContiguousIfRemoved(Part part)
        {
            if (part == null)
                throw new ArgumentNullException(nameof(part));

            var parts = Ship.Parts;
            var neighbours = new HashSet<Part>(parts.GetAdjacentParts(part.PhysicalRect, PartRectType.Physical));
            neighbours.Remove(part);
            // With zero or one neighbour, removing the part cannot cut any two neighbours apart.
            if (neighbours.Count <= 1)
                return true;

            // Seeding the part itself as reached keeps the search from ever passing through it.
            var reached = new HashSet<Part> { part };
            var open = new Queue<Part>();
            Part first = neighbours.First();
            reached.Add(first);
            open.Enqueue(first);
            int found = 1;
            // Stops early once every neighbour is found; with three neighbours, the search ends as
            // soon as found reaches 3.
            while (open.Count > 0 && found < neighbours.Count)
            {
                foreach (Part adjacent in parts.GetAdjacentParts(open.Dequeue().PhysicalRect, PartRectType.Physical))
                {
                    if (reached.Add(adjacent))
                    {
                        if (neighbours.Contains(adjacent))
                            found++;
                        open.Enqueue(adjacent);
                    }
                }
            }
            // If the queue empties first, some neighbour is reachable only through the removed
            // part.
            return found == neighbours.Count;
        }

        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
        {
            UpdateContiguity();

            // IsContiguous reflects the UpdateContiguity call just made.
            if (!IsContiguous)
                SplitIntoNewShips();
        }

        private void SplitIntoNewShips()
        {
            using (TempList<Ship> newShips = TempList<Ship>.Alloc())
            {
                Ship _GetNewShip(int contiguityNum)
                {
                    // The origin set keeps the old ship, so numbers above it shift down one to
                    // keep the indices dense; with origin 1, sets 0, 2 and 3 use slots 0, 1 and 2.
                    if (contiguityNum > OriginContiguityNumber)
                        contiguityNum--;

                    // Pads with nulls so the slot exists; each slot's ship is created on first use
                    // and reused after that.
                    while (contiguityNum >= newShips.Count)
                        newShips.Add(null);

                    Ship ship = newShips[contiguityNum];
                    if (ship != null)
                        return ship;

                    // The clone is seeded with a random 64-bit value and added to the simulation's
                    // ships.
                    newShips[contiguityNum] = ship = Ship.CloneEmptyFrom(Ship, Rand.UInt64());
                    Sim.Ships.Add(ship, false);

                    ship.Metadata.CopyPartMetadataFrom(Ship.Metadata);
                    ship.Roles.CopyRolesFrom(Ship.Roles);
                    ship.SelfInvulnerable = Ship.SelfInvulnerable;

                    return ship;
                }

                using (TempList<ContiguousPartsSet<Part>> sets = TempList<ContiguousPartsSet<Part>>.Alloc())
                using (TempList<Part> splitParts = TempList<Part>.Alloc())
                using (TempList<ShipCrew> crew = TempList<ShipCrew>.Alloc())
                using (TempList<Door> doors = TempList<Door>.Alloc())
                using (TempList<IntVector2> fires = TempList<IntVector2>.Alloc())
                {
                    // The sets are copied into a list so the loop reads a fixed snapshot while
                    // parts move between ships.
                    sets.AddRange(GetAllSets());

                    foreach (ContiguousPartsSet<Part> set in sets)
                    {
                        if (set.ContiguityNumber != OriginContiguityNumber)
                        {
                            Ship ship = _GetNewShip(set.ContiguityNumber);
                            splitParts.AddRange(set);
                            foreach (Part part in splitParts)
                            {
                                // Crew, doors and fires are gathered per part and cleared after
                                // each move, so nothing from one part carries over to the next.
                                crew.AddRange(part.CrewPresent);
                                doors.AddRange(part.GetDoors());
                                fires.AddRange(part.GetFires());

                                // Doors, crew and fires are gathered before the part leaves the
                                // old ship; it is removed without killing or moving its crew,
                                // destroying it or removing its doors.
                                Ship.Parts.RemovePart(part, false, false, false, false);
                                part.SpawnedFromDestroyed = false;
                                ship.Parts.AddPart(part);
                                foreach (Door door in doors)
                                {
                                    Ship.Doors.RemoveDoor(door);
                                    ship.Doors.AddDoor(door);
                                }
                                doors.Clear();
                                foreach (ShipCrew crewman in crew)
                                {
                                    Ship.Crew.RemoveCrew(crewman, false);
                                    ship.Crew.AddCrew(crewman, false);
                                }
                                crew.Clear();
                                foreach (IntVector2 fire in fires)
                                {
                                    ship.Fires.AddFire(fire);
                                }
                                fires.Clear();
                            }
                            splitParts.Clear();
                        }
                    }

                    // Unassign invalid crew
                    foreach (ShipCrew crewman in Ship.Crew.OnShip)
                    {
                        // A crewman left on the old ship can hold a job whose ship is now a new
                        // piece.
                        Job job = crewman.Soul.Job;
                        if (job != null && job.Ship != Ship)
                            job.UnassignCrew(crewman.Soul);
                    }

                    // Rebuilds the old ship's fixtures for the parts it still has.
                    Ship.Physics.ForceUpdateFixtures();
                    Ship.FullRefundTime = Sim.LogicalTime;

                    // The remaining parts now form one set, so the next fixed update does not
                    // split again.
                    MarkAsContiguous();

                    foreach (Ship ship in newShips)
                    {
                        ShipSplitting?.Invoke(Ship, ship);
                        // Runs after ShipSplitting listeners have moved jobs, so only jobs still
                        // tied to another ship are dropped.
                        foreach (ShipCrew crewman in ship.Crew.OnShip)
                        {
                            Job job = crewman.Soul.Job;
                            if (job != null && job.Ship != ship)
                                job.UnassignCrew(crewman.Soul);
                        }
                        ship.MatchBlueprintsToPhysical(false);
                        ship.Decals1.CopyDecalsFrom(Ship.Decals1, onlyNeeded: true);
                        ship.Decals2.CopyDecalsFrom(Ship.Decals2, onlyNeeded: true);
                        ship.Metadata.CopyAestheticsFrom(Ship.Metadata);
                        ship.Physics.ForceUpdateFixtures();
                        var newBody = ship.Physics.Body;
                        var oldBody = Ship.Physics.Body;
                        // The new body takes the old pose; its linear velocity is the old body's
                        // velocity at the new body's world center, so a piece flung from a
                        // spinning ship keeps the speed it had at that point.
                        newBody.Position = oldBody.Position;
                        newBody.Rotation = oldBody.Rotation;
                        newBody.LinearVelocity = oldBody.GetLinearVelocityFromWorldPoint(ship.Physics.Body.WorldCenter);
                        newBody.AngularVelocity = oldBody.AngularVelocity;
                        ship.Physics.PhysicsWrapper.CopyInterpolationFrom(Ship.Physics.PhysicsWrapper);

                        ship.Metadata.DefaultAttackRadius = Ship.Metadata.DefaultAttackRadius;
                        ship.Metadata.DefaultAttackRotation = Ship.Metadata.DefaultAttackRotation;
                        ship.Metadata.CullPartMetadata();
                        // The flight direction is chosen from the new ship's own thrusters, not
                        // copied from the old ship.
                        ship.Metadata.FlightDirection = new MPValue<ShipFlightDirection>(ship.Thrusters.GetBestFlightDirection());

                        // The AI is cloned only when the new piece has command parts and the old
                        // ship has an AI.
                        if (ship.Commands.HasCommandParts)
                        {
                            if (Ship.AI != null)
                                ship.AI = Ship.AI.Clone();
                        }

                        ship.FullRefundTime = Sim.LogicalTime;
                        ship.StructureContiguity.MarkAsContiguous();
                        ShipSplit?.Invoke(Ship, ship);
                    }
                    // Called once, after every new ship is finished, with the full list.
                    Sim.Mode.OnShipSplit(Ship, newShips);
                }
            }
        }
    }
}
