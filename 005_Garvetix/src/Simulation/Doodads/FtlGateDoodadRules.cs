/*
 * Spawns a landmark that works as a gate to a neighbouring galaxy-map node. The node is picked by
 * comparing the direction of the spawn position vector with the bearing from the sim's current map
 * node to each of its connections. When a connection is found, both the stasis form
 * (StasisFtlGate) and the live ship's landmark component (FtlGate) hold that node. With no
 * connections, the plain landmark behaviour of the base class is used instead. If the ship already
 * carries an FtlGate component when SpawnShip runs, its rotation is replaced so that it faces the
 * destination node.
 */
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.GalaxyMap;
using Garvetix.Generators.Ships;
using Garvetix.Generators.Simulation;
using Garvetix.Modes.Creative.SelectionStates;
using Garvetix.Ships;
using Garvetix.Ships.Special;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.Doodads
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType("FtlGate")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class FtlGateDoodadRules : LandmarkDoodadRules
    {
        /// <summary>
        /// Optional, so it is null when absent from the data; it is handed unchanged to every
        /// FtlGate this class creates.
        /// </summary>
        [Serialize(Optional = true)]
        public Vector2? JumpEffectsSource;

        [GenericConstructor]
        public FtlGateDoodadRules(GenericSerialReader reader, ProgressTracker pt)
          : base(reader, pt)
        {
        }

        public override IEnumerable<SceneComponent> CreateStasisSpawnerComponents(
          SimRoot sim,
          StasisDoodadSpawner spawner,
          DoodadParameters parameters)
        {
            // GetConnectionNode returns null only when the current map node has no connections, so
            // that is the one case that falls back to a plain stasis landmark.
            MapNode connectionNode = GetConnectionNode(sim, spawner.Location);
            if (connectionNode != null)
            {
                // Null parameters, or a false HideUntilDiscovered, leave the gate discovered; the
                // `?.` and `!= true` treat null the same as false.
                yield return new StasisFtlGate(spawner, IsFtlPoint, connectionNode)
                {
                    IsDiscovered = ((LandmarkDoodadRules.Parameters)parameters)?.HideUntilDiscovered != true
                };
            }
            else
            {
                // Re-yields the base class's StasisLandmark components unchanged.
                foreach (SceneComponent createStasisSpawnerComponent in base.CreateStasisSpawnerComponents(sim, spawner, parameters))
                    yield return createStasisSpawnerComponent;
            }
        }

        public override ISelectionState CreateSpawnerSelectionState(GameRoot game)
        {
            // Creative-mode placement uses the gate-specific state, which is given this rules
            // object and copies the rules' allegiance.
            return new PlaceFtlGateState(this, game, this.Ship, this.DescriptionKey)
            {
                Allegiance = this.Allegiance
            };
        }

        protected override Landmark CreateLandmarkComponent(
          SimRoot sim,
          Ship ship,
          DoodadParameters parameters)
        {
            // The live ship's own world center is used here, whereas the stasis path uses the
            // spawner location.
            MapNode connectionNode = GetConnectionNode(sim, ship.WorldCenter);
            if (connectionNode != null)
                return new FtlGate(connectionNode, this.JumpEffectsSource, this.ID);
            return base.CreateLandmarkComponent(sim, ship, parameters);
        }

        protected override void SpawnShip(
          SimRoot sim,
          Ship ship,
          Vector2 loc,
          Direction rot,
          HashSet<ID<SimObjectSpawner>> tags = null)
        {
            // The rotation is rot = bearing to the destination minus ship.FlightDirection. For
            // example, a bearing of 90° and a flight direction of 30° give rot = 60°, and 60° plus
            // the flight direction gives back the 90° bearing.
            if (ship.SpecialComponents.OfType<FtlGate>().FirstOrDefault<FtlGate>() is FtlGate ftlGate)
            {
                // DestinationID indexes the game map's node table directly; the gate's destination
                // is looked up in the whole map, not only among the current node's connections.
                GalaxyMap.MapNode destination = sim.Game.Map.Nodes[ftlGate.DestinationID];
                rot = sim.MapNode.Location.DirectionTo(destination.Location) - ship.FlightDirection;
            }
            base.SpawnShip(sim, ship, loc, rot, tags);
        }

        private static MapNode GetConnectionNode(SimRoot sim, Vector2 loc)
        {
            MapNode closest = null;
            // Starting at a full turn means the first connection examined is always taken, and the
            // strict `<` keeps the earlier connection on ties.
            Angle angle = Angle.ThreeSixty;
            MapNode currentNode = sim.MapNode;
            foreach (MapNode connection in currentNode.Connections)
            {
                // Example: connections at bearings 0°, 120° and 240° with loc pointing at 100°
                // give distances of 100°, 20° and 140°, so the 120° node is chosen.
                Angle angularDistanceTo = loc.Direction.AngularDistanceTo(currentNode.Location.DirectionTo(connection.Location));
                if ((double)angularDistanceTo < (double)angle)
                {
                    closest = connection;
                    angle = angularDistanceTo;
                }
            }
            return closest;
        }
    }
}
