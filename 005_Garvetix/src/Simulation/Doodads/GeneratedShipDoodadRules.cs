/*
 * Spawns ships built by a ShipGenerator, either restored from gzip-compressed saved data or
 * freshly generated. SpawnAt builds and places a ship in one call. The async path splits that
 * work: StartAsyncSpawn queues CreateShip on the game's single-thread task queue and returns the
 * task as an object. FinishAsyncSpawn must receive that same object; it waits for the ship and
 * places it. Both paths end in SpawnShip, which sets tags, rotation and position and adds the ship
 * to sim.Ships. The class also supplies a creative-mode placement state and a developer-only
 * alt-click editor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Generators.Ships;
using Garvetix.Generators.Ships.Editor;
using Garvetix.Generators.Simulation;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Modes.Creative.SelectionStates;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.ObjectBits;
using Halfling.Performance;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectBits;
using Halfling.Threading;

namespace Garvetix.Simulation.Doodads
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType("GeneratedShip")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class GeneratedShipDoodadRules : DoodadRules
    {
        /// <summary>
        /// Optional, so it defaults to 0. It becomes the ship's allegiance, its metadata player
        /// index and the placement state's allegiance.
        /// </summary>
        [Serialize(Optional = true)]
        [PortableHash]
        public int Allegiance;

        /// <summary>
        /// Required. It supplies the ShipRules for a new ship and fills the ship in through
        /// GenerateShipInstantly.
        /// </summary>
        [Serialize]
        [PortableHash]
        public ShipGenerator Generator;

        /// <summary>
        /// Enables the StartAsyncSpawn/FinishAsyncSpawn pair below.
        /// </summary>
        public override bool SupportsAsyncSpawning => true;

        [GenericConstructor]
        public GeneratedShipDoodadRules(GenericSerialReader reader, ProgressTracker pt)
          : base(reader, pt)
        {
        }

        public override bool CanSpawnIntoStasis(DoodadParameters parameters) => true;

        public override SimObject SpawnAt(
          SimRoot sim,
          Vector2 loc,
          Direction rot,
          Rand rand,
          DoodadParameters parameters,
          SpawnedObjectCollection spawnedObjects,
          byte[] savedData,
          bool loadInstantly,
          ObjectID id = default(ObjectID),
          float scaleFactor = 1f,
          HashSet<ID<SimObjectSpawner>> spawnTags = null)
        {
            Ship ship = this.CreateShip(rand, id, savedData);
            SpawnShip(sim, ship, loc, rot, spawnTags);
            return ship;
        }

        public override object StartAsyncSpawn(
          SimRoot sim,
          Vector2 loc,
          Direction rot,
          Rand rand,
          DoodadParameters parameters,
          byte[] savedData,
          bool loadInstantly,
          ObjectID id = default(ObjectID),
          float scaleFactor = 1f)
        {
            // A single UInt64 from the caller's rand seeds a separate FastRand. The queued task
            // therefore never touches the caller's Rand, and generation inside the task does not
            // advance it.
            Rand taskRand = new FastRand(rand.UInt64());
            // The task is returned as a plain object; FinishAsyncSpawn casts it back to
            // Task<Ship>.
            return (object)sim.Game.SingleThreadTaskQueue.Run<Ship>((Func<ThreadedTaskQueue, Ship>)(_ => this.CreateShip(taskRand, id, savedData)));
        }

        public override SimObject FinishAsyncSpawn(
          object asyncSpawnObj,
          SimRoot sim,
          Vector2 loc,
          Direction rot,
          Rand rand,
          DoodadParameters parameters,
          bool loadInstantly,
          float scaleFactor = 1f,
          HashSet<ID<SimObjectSpawner>> spawnTags = null)
        {
            // `.Result` blocks until CreateShip has finished on the queue; an exception thrown
            // during generation is raised here, wrapped in an AggregateException.
            Ship ship = ((Task<Ship>)asyncSpawnObj).Result;
            SpawnShip(sim, ship, loc, rot, spawnTags);
            return ship;
        }

        public override ISelectionState CreateSpawnerSelectionState(GameRoot game)
        {
            // Allegiance is wrapped in a non-null int?, so the state always receives a value,
            // including 0.
            return new PlaceGeneratedShipState(game, this.Generator, this.DescriptionKey)
            {
                Allegiance = new int?(this.Allegiance)
            };
        }

        public override void ConfigureAltClick(GameRoot game, SelectableButton btn)
        {
            // Outside developer mode the button gets no alt-click behaviour at all.
            if (!GameApp.IsDeveloperMode)
                return;
            btn.ConfigureAltClick(Inputs.General.UIAltClick, ((a, b) =>
            {
                // Each alt-click opens a new editor on the shared Generator at the mouse position,
                // adds it to the root widget (cast to LayoutBox) and marks the button selected.
                ShipGeneratorEditor child = new ShipGeneratorEditor(game, this.Generator, this.DescriptionKey);
                child.Location = game.Gui.UIMouseLocation;
                ((LayoutBox<Widget, Widget>)game.Gui.RootWidget).AddChild((Widget)child);
                btn.IsSelected = true;
            }), WidgetRules.Instance.RightClickCursor, false);
        }

        private Ship CreateShip(Rand rand, ObjectID id, byte[] savedData)
        {
            // When saved data is present it decides the whole ship: Generator, rand and Allegiance
            // are not used, and the ship is read from an ObjectBits node after gzip decompression.
            if (savedData != null)
            {
                using MemoryStream memoryStream = new MemoryStream(savedData);
                using MemoryStream stream = Extensions.DecompressGzip(memoryStream);
                OBNode node = new OBNode(stream);
                return App.ObjectBitsSerializer.Read<Ship>(node);
            }
            // A missing DescriptionKey gives an empty ship name.
            Ship ship = new Ship(this.Generator.ShipRules, this.DescriptionKey?.Text ?? "", this.Allegiance, id: id);
            // Every generated ship's own Rand starts from seed 0, so differences between ships
            // come from the rand passed to GenerateShipInstantly.
            ship.Rand.Reseed(0UL);
            this.Generator.GenerateShipInstantly(ship, rand, true);
            // PlayerIndex is set after generation, to the same Allegiance given to the
            // constructor.
            ship.Metadata.PlayerIndex = this.Allegiance;
            return ship;
        }

        private static void SpawnShip(
          SimRoot sim,
          Ship ship,
          Vector2 loc,
          Direction rot,
          HashSet<ID<SimObjectSpawner>> spawnTags = null)
        {
            // Copying the set means the ship and the caller never share one HashSet. A null
            // spawnTags sets Tags to null, which also replaces any tags read from saved data.
            ship.Tags = spawnTags != null ? new HashSet<ID<SimObjectSpawner>>((IEnumerable<ID<SimObjectSpawner>>)spawnTags) : (HashSet<ID<SimObjectSpawner>>)null;
            ship.WorldRotation = rot;
            // The final position can differ from loc. GetSpawnLocation is given the ship's
            // bounding radius and the sim's own Rand, not the spawn rand.
            ship.WorldCenter = ShipSpawner.GetSpawnLocation(sim, loc, ship.WorldBoundingRadius, sim.Rand);
            sim.Ships.Add(ship, false, true);
        }
    }
}
