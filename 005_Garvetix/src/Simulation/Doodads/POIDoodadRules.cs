/*
 * Defines the serializable rules for point-of-interest doodads and spawns them into a simulation,
 * resolving optional auto-removal links from each instance's parameters. SpawnAt packs the
 * simulation, location, random source, spawned-object collection and cast parameters into a stack
 * struct, which it passes by ref to two static helpers. One helper finds a landmark whose
 * discovery removes the doodad, and the other collects ships whose destruction does. Both results
 * go to CreateDoodad as constructor arguments, and the new doodad is then added to the
 * simulation's doodad list.
 */
#nullable disable
namespace Garvetix.Simulation.Doodads
{
    using Garvetix.Data;
    using Garvetix.Game;
    using Garvetix.Game.Gui;
    using Garvetix.Generators.Simulation;
    using Garvetix.Modes.Career.Missions.Objectives;
    using Halfling.Geometry;
    using Halfling.Graphics;
    using Halfling.Input;
    using Halfling.PortableHashing;
    using Halfling.Random;
    using Halfling.Serialization;
    using Halfling.Serialization.Generic;
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Serialized as a derived DoodadRules under the type name "POI"; only members marked Serialize
    /// are read or written.
    /// </summary>
    [ReflectiveSerialization(Explicit=true), ReflectivePortableHashing(Explicit=true), SerialDerivedType(TypeName="POI")]
    internal class POIDoodadRules : DoodadRules
    {
        [Serialize(Optional=true)]
        public ISprite HudIcon;
        [Serialize(Optional=true)]
        public ISprite UndiscoveredHudIcon;
        [Serialize(Optional=true)]
        public bool DefaultToUndiscovered;
        [Serialize(Optional=true)]
        public int IndicatorSort;

        [GenericConstructor]
        public POIDoodadRules(GenericSerialReader reader, ProgressTracker pt) : base(reader, pt)
        {
        }

        /// <summary>
        /// Virtual so an override can build a different POIDoodad; this default passes this rules
        /// object along with the placement, parameters, id, removal targets and spawn tags.
        /// </summary>
        protected virtual POIDoodad CreateDoodad(Vector2 loc, float scale, Parameters parameters, ObjectID id, ObjectID? autoRemoveWhenLandmarkDiscovered, List<ObjectiveTargetShip> autoRemoveWhenShipsDestroyed, HashSet<ID<SimObjectSpawner>> spawnTags = null) => 
            new POIDoodad(this, loc, parameters, id, autoRemoveWhenLandmarkDiscovered, autoRemoveWhenShipsDestroyed, spawnTags);

        /// <summary>
        /// POI doodads never report that they can spawn into stasis, whatever the parameters.
        /// </summary>
        public override bool CanSpawnIntoStasis(DoodadParameters parameters) => 
            false;

        public override Garvetix.Game.Gui.ISelectionState CreateSpawnerSelectionState(GameRoot game) => 
            new PlacePOIDoodadState(game, this);

        /// <summary>
        /// Per-instance parameters are always read as the nested Parameters type, with no read
        /// flags.
        /// </summary>
        public override POIDoodadRules.Parameters ReadParameters(GenericSerialReader reader) => 
            reader.Read<Parameters>(ReadFlags.None, null, null);

        public override SimObject SpawnAt(SimRoot sim, Vector2 loc, Direction rot, Rand rand, DoodadParameters parameters, SpawnedObjectCollection spawnedObjects, byte[] savedData, bool loadInstantly, ObjectID id = new ObjectID(), float scaleFactor = 1, HashSet<ID<SimObjectSpawner>> spawnTags = null)
        {
            POIDoodadRules.SpawnContext context;
            context.spawnedObjects = spawnedObjects;
            context.loc = loc;
            context.rand = rand;
            context.sim = sim;
            // The cast needs a Parameters instance or null; with null, both helpers return null
            // through the ?. checks.
            context.p = (Parameters) parameters;
            // Arguments are evaluated left to right, so the landmark search runs before the ship
            // searches, and both are given the same Rand.
            POIDoodad poiDoodad = this.CreateDoodad(context.loc, scaleFactor, (Parameters) parameters, id, POIDoodadRules.FindLandmarkToDiscover(ref context), POIDoodadRules.FindShipsToDestroy(ref context), spawnTags);
            context.sim.Doodads.Add(poiDoodad);
            return poiDoodad;
        }

        private static ObjectID? FindLandmarkToDiscover(ref POIDoodadRules.SpawnContext context)
        {
            SpawnedObjectSearch discoverSearch = context.p?.AutoRemoveWhenTagDiscovered;
            // Returns null when no discover search is configured; otherwise returns the UniqueID
            // of the object the search picks near loc.
            return (discoverSearch != null) ? (context.spawnedObjects.FindObject(discoverSearch, context.loc, context.rand, null).UniqueID) : null;
        }

        private static List<ObjectiveTargetShip> FindShipsToDestroy(ref POIDoodadRules.SpawnContext context)
        {
            // Stays null when neither destroy search is set, so the doodad then receives null
            // rather than an empty list.
            List<ObjectiveTargetShip> targets = null;
            SpawnedObjectSearch destroySearch = context.p?.AutoRemoveWhenTagDestroyed;
            if (destroySearch != null)
            {
                if (targets == null)
                {
                    targets = new List<ObjectiveTargetShip>();
                }
                // Each target is keyed by the current map node's id and the found object's
                // UniqueID, which must have a value here.
                targets.Add(new ObjectiveTargetShip(context.sim.Game, context.sim.MapNode.UniqueID, context.spawnedObjects.FindObject(destroySearch, context.loc, context.rand, null).UniqueID.Value));
            }
            MultiSpawnedObjectSearch multiDestroySearch = context.p?.AutoRemoveWhenTagsDestroyed;
            if (multiDestroySearch != null)
            {
                if (targets == null)
                {
                    targets = new List<ObjectiveTargetShip>();
                }
                // Appends to any single target already added: one single-search match plus three
                // multi-search matches gives a list of four.
                foreach (SimSpawner.SpawnedObject current in context.spawnedObjects.FindObjects(multiDestroySearch, context.loc, context.rand, null))
                {
                    targets.Add(new ObjectiveTargetShip(context.sim.Game, context.sim.MapNode.UniqueID, current.UniqueID.Value));
                }
            }
            return targets;
        }

        [ReflectiveSerialization(Explicit=true), ReflectivePortableHashing(Explicit=true), SerialDerivedType(TypeName="POI")]
        public class Parameters : DoodadParameters
        {
            /// <summary>
            /// Backing field that lets the setter compare against the old value, so the event is
            /// raised only on an actual change.
            /// </summary>
            private bool p_showOnlyInFog;

            public event EventHandler<EventArgs> ShowOnlyInFogChanged;

            [Serialize(Optional=true), PortableHash]
            public bool AutoRemoveWhenDiscovered { get; set; }

            [Serialize(Optional=true), PortableHash]
            public SpawnedObjectSearch AutoRemoveWhenTagDiscovered { get; set; }

            [Serialize(Optional=true), PortableHash]
            public SpawnedObjectSearch AutoRemoveWhenTagDestroyed { get; set; }

            [Serialize(Optional=true), PortableHash]
            public MultiSpawnedObjectSearch AutoRemoveWhenTagsDestroyed { get; set; }

            [Serialize(Optional=true)]
            public bool ShowOnlyInFog
            {
                get => 
                    this.p_showOnlyInFog;
                set
                {
                    if (value != this.p_showOnlyInFog)
                    {
                        this.p_showOnlyInFog = value;
                        // Copying the handler to a local first means an unsubscribe between the
                        // null check and the call cannot leave a null delegate to invoke.
                        EventHandler<EventArgs> showOnlyInFogChanged = this.ShowOnlyInFogChanged;
                        if (showOnlyInFogChanged != null)
                        {
                            showOnlyInFogChanged(this, EventArgs.Empty);
                        }
                    }
                }
            }

            /// <summary>
            /// Nullable, so a value that was never set (null) stays distinct from an explicit
            /// false.
            /// </summary>
            [Serialize(Optional=true)]
            public bool? Undiscovered { get; set; }

            [Serialize(Optional=true)]
            public bool HideIfUnexplored { get; set; }
        }

        /// <summary>
        /// Auto layout lets the runtime order the fields; the struct is passed by ref so the
        /// helpers share it without copying it.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct SpawnContext
        {
            public POIDoodadRules.Parameters p;
            public SpawnedObjectCollection spawnedObjects;
            public Vector2 loc;
            public Rand rand;
            public SimRoot sim;
        }
    }
}
