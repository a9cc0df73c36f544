/*
 * Doodad rules that spawn a ship from a ShipFile, either by reading back saved state or by
 * building it fresh from blueprints. CreateShip produces the ship, and SpawnShip places it and
 * adds it to the sim. SpawnAt runs both steps at once. StartAsyncSpawn runs CreateShip on the
 * game's single-thread task queue; FinishAsyncSpawn, given the task it returned, waits for it and
 * then runs SpawnShip. Subclasses can override ConfigureSpawnedShip to adjust ships built from
 * blueprints.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Generators.Simulation;
using Garvetix.Modes.Creative.SelectionStates;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.ObjectBits;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectBits;
using System.Collections.Generic;

namespace Garvetix.Simulation.Doodads
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    [SerialDerivedType(TypeName = nameof(Ship))]
    class ShipDoodadRules : DoodadRules
    {
        [Serialize, PortableHash]
        public ShipFile Ship;

        /// <summary>
        /// When null, CreateShip leaves the ship's player index as loaded. The same value is also
        /// handed to the placement selection state.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public int? Allegiance;

        public override bool SupportsAsyncSpawning => true;

        [GenericConstructor]
        public ShipDoodadRules(GenericSerialReader reader, ProgressTracker pt)
            : base(reader, pt)
        {
        }

        public override DoodadParameters ReadParameters(GenericSerialReader reader)
        {
            return reader.Read<Parameters>();
        }

        /// <summary>
        /// Returns true for any parameters.
        /// </summary>
        public override bool CanSpawnIntoStasis(DoodadParameters parameters)
        {
            return true;
        }

        public sealed override SimObject SpawnAt(SimRoot sim, Vector2 loc, Direction rot, Rand rand, DoodadParameters parameters, SpawnedObjectCollection spawnedObjects, byte[] savedData, bool loadInstantly, ObjectID id = default, float scaleFactor = 1, HashSet<ID<SimObjectSpawner>> tags = null)
        {
            var ship = CreateShip(sim, rand, parameters, savedData, id, loc, rot);
            SpawnShip(sim, ship, loc, rot, tags);
            return ship;
        }

        public sealed override object StartAsyncSpawn(SimRoot sim, Vector2 loc, Direction rot, Rand rand, DoodadParameters parameters, byte[] savedData, bool loadInstantly, ObjectID id = default, float scaleFactor = 1)
        {
            // Returns the task object itself; it must be passed to FinishAsyncSpawn, which casts
            // it back to Task<Ship>.
            return sim.Game.SingleThreadTaskQueue.Run(_ => 
                CreateShip(sim, rand, parameters, savedData, id, loc, rot));
        }

        public sealed override SimObject FinishAsyncSpawn(object asyncSpawnObj, SimRoot sim, Vector2 loc, Direction rot, Rand rand, DoodadParameters parameters, bool loadInstantly, float scaleFactor = 1, HashSet<ID<SimObjectSpawner>> tags = null)
        {
            var shipTask = (System.Threading.Tasks.Task<Ship>)asyncSpawnObj;
            // Result blocks until the queued CreateShip finishes, and rethrows any failure wrapped
            // in an AggregateException.
            var ship = shipTask.Result;
            SpawnShip(sim, ship, loc, rot, tags);
            return ship;
        }

        public override ISelectionState CreateSpawnerSelectionState(Garvetix.Game.GameRoot game)
        {
            return new PlaceSavedShipState(game, Ship, DescriptionKey) { Allegiance = this.Allegiance };
        }

        protected virtual Ship CreateShip(SimRoot sim, Rand rand, DoodadParameters parameters, byte[] savedData, ObjectID id, Vector2 loc, Direction rot)
        {
            Ship ship;

            // Saved data is a gzip-compressed ObjectBits stream. This path restores the ship as
            // saved and skips naming, allegiance, invulnerability and ConfigureSpawnedShip.
            if (savedData != null)
            {
                using var ms = new System.IO.MemoryStream(savedData);
                using var msDecomp = ms.DecompressGzip();
                var ob = new OBNode(msDecomp, false);
                ship = App.ObjectBitsSerializer.Read<Ship>(ob);
            }
            else
            {
                ship = Ship.LoadShipBlueprints(reservedObjID: id);

                var desc = DescriptionKey?.Text;
                if (desc != null)
                {
                    ship.Metadata.PlainShipName = desc;
                }
                // A fixed seed gives blueprint-built ships the same starting random state every
                // time, whatever rand argument is passed.
                ship.Rand.Reseed(0);

                // Create the physical layout of the ship from its blueprints
                ship.MatchPhysicalToBlueprints(adjustCrew: true);

                // Initialize everything to the max
                ship.InitializeToMax(physical: true, resources: true);

                // SpawnShip sets rotation again and recomputes WorldCenter, so these values only
                // hold until the ship is spawned.
                ship.WorldRotation = rot;
                ship.WorldCenter = loc;
                if (Allegiance != null)
                {
                    ship.Metadata.PlayerIndex = Allegiance.Value;
                }
                // A null parameters object leaves the ship vulnerable. A non-null parameters
                // object of another DoodadParameters type makes the cast throw.
                ship.SelfInvulnerable = ((Parameters)parameters)?.Invulnerable ?? false;
                ConfigureSpawnedShip(sim, ship, rand, parameters);
            }

            return ship;
        }

        protected virtual void SpawnShip(SimRoot sim, Ship ship, Vector2 loc, Direction rot, HashSet<ID<SimObjectSpawner>> spawnTags = null)
        {
            // The tag set is copied, so later changes to the caller's set don't reach the ship. No
            // tags gives null, not an empty set.
            ship.Tags = spawnTags != null ? new HashSet<ID<SimObjectSpawner>>(spawnTags) : null;
            ship.WorldRotation = rot;
            // loc is only a starting point: GetSpawnLocation picks the final center from it using
            // the ship's bounding radius and the sim's own Rand, not the rand argument.
            ship.WorldCenter = ShipSpawner.GetSpawnLocation(sim, loc, ship.WorldBoundingRadius, sim.Rand);
            sim.Ships.Add(ship);
        }

        protected virtual void ConfigureSpawnedShip(SimRoot sim, Ship ship, Rand rand, DoodadParameters parameters)
        {
        }

        [ReflectiveSerialization(Explicit = true)]
        [ReflectivePortableHashing(Explicit = true)]
        [SerialDerivedType(TypeName = nameof(Ship))]
        public class Parameters : DoodadParameters
        {
            /// <summary>
            /// Optional, so data without this field reads as false.
            /// </summary>
            [Serialize(Optional = true), PortableHash]
            public bool Invulnerable;
        }
    }
}
