/*
 * Places a nebula by writing NebulaID into the nebula grid cell under the spawn point, instead of
 * creating a sim object. SpawnAt therefore returns null, and CanSpawnIntoStasis is false, so this
 * doodad never goes into stasis.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Generators.Simulation;
using Garvetix.Modes.Creative.SelectionStates;
using Garvetix.Nebulas;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Collections.Generic;

namespace Garvetix.Simulation.Doodads
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType("Nebula")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class NebulaDoodadRules : DoodadRules
    {
        /// <summary>
        /// Required; this is the nebula type ID written into the grid.
        /// </summary>
        [Serialize]
        public ID<NebulaTypeRules> NebulaID;
        [GenericConstructor]
        public NebulaDoodadRules(GenericSerialReader reader, ProgressTracker pt)
          : base(reader, pt)
        {
        }


        public override bool CanSpawnIntoStasis(DoodadParameters parameters) => false;

        public override SimObject SpawnAt(
            SimRoot sim, 
            Vector2 loc, 
            Direction rot, 
            Rand rand, 
            DoodadParameters parameters, 
            SpawnedObjectCollection spawnedObjects, 
            byte[] savedData, 
            bool loadInstantly, 
            ObjectID id = default, 
            float scaleFactor = 1, 
            HashSet<ID<SimObjectSpawner>> tags = null)
        {
            // Only the one grid cell under loc changes; rot, rand, scaleFactor and tags have no
            // effect here.
            TriCoord coord = sim.Nebulas.GetCoordUnderWorldPoint(loc);
            sim.Nebulas[coord] = NebulaID;
            return null;
        }

        public override ISelectionState CreateSpawnerSelectionState(GameRoot game)
        {
            // Creative-mode placement paints this same nebula type through SetNebulaTypeState.
            return new SetNebulaTypeState(game, NebulaID);
        }
    }
}
