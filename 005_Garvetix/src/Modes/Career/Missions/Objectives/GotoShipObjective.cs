/*
 * Defines a mission objective that completes once any human player's team can see a target ship.
 * In inverted mode it instead completes when the target dies, leaves the current map node, or has
 * no human significant ship within a set distance. RegisterEvents picks the wiring for each mode.
 * Normal mode listens for the target being added or removed, and those handlers attach or detach a
 * per-tick visibility check. Inverted mode hooks the tick and simulation switches directly. Both
 * modes listen for the kill event, which fails a normal objective and completes an inverted one.
 * The nested Spawner builds the objective from spawned-object searches.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Geometry;
using Halfling.ObjectText;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectText;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes.Career.Missions.Objectives
{
    [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "GotoShip")]
    class GotoShipObjective : Objective
    {
        [Serialize]
        public ObjectiveTargetShip DestinationShip { get; private set; }
        [Serialize(Optional = true)]
        public ObjectID? POIDoodadID { get; set; }
        [Serialize(Optional = true)]
        public Halfling.Range<int>? Tier { get; set; }

        [Serialize(Optional = true)]
        public bool InvertGoTo { get; set; }
        [Serialize(Optional = true)]
        public float? InvertGoToDistance { get; set; }

        public override string ScriptTypeName => "GotoShip";

        public GotoShipObjective(ObjectiveTargetShip destShip)
        {
            // The null check guarantees DestinationShip is set, because almost every member below
            // dereferences it without checking.
            if (destShip == null) throw new ArgumentNullException("destShip");
            this.DestinationShip = destShip;
        }

        public override void GetIntegrityHash(IntegrityHash iHash)
        {
            base.GetIntegrityHash(iHash);
            DestinationShip.GetIntegrityHash(iHash);
            // An absent POI id hashes as the default ObjectID, and an absent tier hashes as a Min
            // and Max of 0, so a missing Tier and a 0..0 range give the same hash.
            POIDoodadID.GetValueOrDefault().GetIntegrityHash(iHash);
            (Tier?.Min ?? 0).GetIntegrityHash(iHash);
            (Tier?.Max ?? 0).GetIntegrityHash(iHash);
        }

        public override Halfling.Range<int>? GetTierRange(SimRoot curSim)
        {
            return Tier;
        }

        public override void GetDisplayLines(List<DisplayLine> lines, GameRoot game, CompletionState parentState)
        {
            DisplayLine destLine;
            // Both modes pass the target's name to the format; only the localization key differs.
            if (!InvertGoTo)
                destLine.Text = Localization.Strings.KeyStringFmt("Objectives/GotoShipFmt",
                    DestinationShip.GetXmlTargetName(game.Sim));
            else
             destLine.Text = Localization.Strings.KeyStringFmt("Objectives/GotoShipInvertedFmt",
                    DestinationShip.GetXmlTargetName(game.Sim));
            // The line's state is this objective's own completion, not the parent state passed in.
            destLine.State = this.Completion;
            destLine.CanFocus = this.CanFocusDisplayLine;
            destLine.OnFocused = this.OnDisplayLineFocused;
            lines.Add(destLine);
        }

        public override bool CanFocusDisplayLine(GameRoot game)
        {
            // When the ship itself cannot be focused, the POI is the fallback, but only once
            // explored. A null POI id, or a doodad that is not a POIDoodad, gives false.
            if (!DestinationShip.CanFocus()) {
                if (this.POIDoodadID is ObjectID poiID &&
                    game.Sim.Doodads[poiID] is POIDoodad poi) return poi.IsExplored;
                return false;
            } else return true;
        }

        public override void OnDisplayLineFocused(GameRoot game)
        {
            // OnFocused returning false means the ship was not focused, so the camera moves to the
            // POI instead, provided it is explored.
            if (!DestinationShip.OnFocused()) {
                if (POIDoodadID is ObjectID poiID &&
                    game.Sim.Doodads[poiID] is POIDoodad poi && poi.IsExplored)
                    poi.FocusCamera();
            }
        }

        public override bool CheckExpired(GameRoot game)
        {
            // A completed objective never expires; otherwise the target dying expires it.
            return this.Completion != CompletionState.Completed && !this.DestinationShip.IsAlive;
        }

        public override MapNode GetFirstMapNode(GameRoot game)
        {
            return this.DestinationShip.MapNode;
        }

        public override Halfling.Geometry.Circle? GetAreaLocation(GameRoot game)
        {
            // Completed and failed objectives show no area marker.
            if (this.Completion != CompletionState.Incomplete) return null;
            var target = this.DestinationShip.TargetShip;
            // While in radar we can use the ship's location
            if (target?.IsWithinRadarOfLocalPlayer ?? false) return target.WorldBoundingCircle;
            // If it's within the POI area marker then use that
            if (POIDoodadID is ObjectID poiID && game.Sim.Doodads[poiID] is POIDoodad poi && poi.IsExplored)
                return new Halfling.Geometry.Circle(poi.WorldLocation, poi.WorldUniformScale);
            return null;
        }

        public override bool IsShipAssociated(MetaShip ship)
        {
            return Completion == CompletionState.Incomplete && DestinationShip.TargetMetaShip == ship;
        }

        public override bool IsPOIAssociated(POIDoodad poi)
        {
            // The POI must be the one linked to this objective, and the objective must still be
            // incomplete.
            if (Completion != CompletionState.Incomplete || poi.UniqueID != POIDoodadID)
                return false;
            // Shouldn't be within view, but just in case
            if (DestinationShip.TargetShip?.IsWithinRadarOfLocalPlayer ?? false)
                return false;
            return true;
        }

        public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
        {
            base.GetStringArgs(args, game);
            args["dest_ship"] = DestinationShip.GetXmlTargetName(game.Sim);
        }

        public override bool OverridePrereqs(GameRoot game)
        {
            if (base.OverridePrereqs(game)) return true;
            var destShip = DestinationShip.TargetShip;
            // Non-deterministic player state is used here, unlike the per-tick check, which passes
            // true.
            return destShip != null && IsWithinSightOfHumanPlayer(game, destShip, false);
        }

        protected override void RegisterEvents(GameRoot game, bool isLoading)
        {
            if (InvertGoTo)
            {
                this.Mission.Game.EventHub.Tick += this.OnSimTickInverted;
                game.SwitchedSimulation += OnSwitchedSimulation;
            }
            else
            {
                // If the target already exists at registration, for example after loading, the
                // added handler is called directly so the tick check gets attached.
                if (this.DestinationShip.TargetShip != null)
                    this.OnDestShipAdded(null, this.DestinationShip.TargetShip);
                this.DestinationShip.ShipAdded += this.OnDestShipAdded;
                this.DestinationShip.ShipRemoved += this.OnDestShipRemoved;
            }
            this.DestinationShip.Killed += this.OnDestShipKilled;
            // A target that is already dead triggers the kill handler at once, but not while
            // loading.
            if (!isLoading && !this.DestinationShip.IsAlive)
                this.OnDestShipKilled(null, null);
        }

        protected override void UnregisterEvents(GameRoot game)
        {
            this.DestinationShip.Killed -= this.OnDestShipKilled;
            if (InvertGoTo)
            {
                this.Mission.Game.EventHub.Tick -= this.OnSimTickInverted;
                game.SwitchedSimulation -= OnSwitchedSimulation;
            }
                else
        {
          this.DestinationShip.ShipAdded -= this.OnDestShipAdded;
                this.DestinationShip.ShipRemoved -= this.OnDestShipRemoved;
                // This mirrors RegisterEvents: calling the removed handler detaches the tick check
                // that the added handler attached.
                if (this.DestinationShip.TargetShip != null)
                    this.OnDestShipRemoved(null, this.DestinationShip.TargetShip);
            }
        }

        void OnDestShipAdded(object sender, Ship e)
        {
            // The Incomplete guard stops a finished objective from hooking the tick again.
            if (this.Completion == CompletionState.Incomplete)
                this.Mission.Game.EventHub.Tick += this.OnSimTick;
        }

        void OnDestShipRemoved(object sender, Ship e)
        {
            // The detach is guarded the same way, so it only runs while the objective is
            // incomplete.
            if (this.Completion == CompletionState.Incomplete)
                this.Mission.Game.EventHub.Tick -= this.OnSimTick;
        }

        void OnSimTick(object sender, SimRoot e)
        {
            // The handler unsubscribes before calling Complete so the check does not run again on
            // later ticks.
            if (IsWithinSightOfHumanPlayer(this.Mission.Game, this.DestinationShip.TargetShip, true)) {
                this.Mission.Game.EventHub.Tick -= this.OnSimTick;
                this.Complete();
          } 
        }

        void OnSimTickInverted(object sender, SimRoot e)
        {
          // A target no longer alive in the current node counts as escaped and completes the
          // objective immediately.
          if (!DestinationShip.IsAliveInCurrentNode) { this.Complete(); return; }
          bool playerShipNearby = false;

          foreach (Ship ship in this.Mission.Game.Sim.Ships.HumanPlayerSignificantShips)
          {
            // With no distance set, no ship ever counts as nearby; the Spawner rejects inverted
            // mode without a distance.
            if (InvertGoToDistance.HasValue)
            {
              // Squared distances are compared to avoid a square root. For example, a distance of
              // 100 gives a threshold of 10000, so a ship 99 units away counts as nearby.
              if (((Vector2)DestinationShip.Location).DistanceSquaredTo(ship.Location) < InvertGoToDistance.Value.Squared())
              {
                playerShipNearby = true;
                break;
              }
            }
          }

          // Completion needs at least one significant human ship, so an empty ship list never
          // completes the objective.
          if (!playerShipNearby && Mission.Game.Sim.Ships.HumanPlayerSignificantShips.Any())
          {
            this.Complete();
          }
        }

        /// <summary>
        /// Returns true at the first human player whose team can see the ship, and false if there
        /// are no human players.
        /// </summary>
        private static bool IsWithinSightOfHumanPlayer(GameRoot game, Ship ship, bool deterministic)
        {
            foreach (int playerIndex in game.HumanPlayersIndexes)
            {
                int team = game.GetPlayerState(playerIndex, deterministic).Team;
                if (ship.IsWithinSightOfTeam(team))
                    return true;
            }
            return false;
        }

        void OnDestShipKilled(object sender, EventArgs e)
        {
            // A kill is success in inverted mode. In normal mode the tick check is detached before
            // failing.
            if (InvertGoTo)
                Complete();
            else
            {
                this.Mission.Game.EventHub.Tick -= this.OnSimTick;
                this.Fail();
            }
        }

        void OnSwitchedSimulation(object sender, EventArgs e)
        {
            // Switching to a simulation for a different map node than the target's counts as
            // getting away from it.
            if (this.Mission.Game.CurrentMapNode.UniqueID != this.DestinationShip.MapNodeID)
                Complete();
        }

        protected override int GetTypeIntegrityHash()
        {
            // This constant identifies the type in integrity hashes.
            return 23875235;
        }

        /// <summary>
        /// Builds GotoShipObjective instances from object-text data; the fields mirror the
        /// objective's settings.
        /// </summary>
        [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "GotoShip")]
        [TrackMultipleReferences]
        [ReflectivePortableHashing(Explicit = true)]
        public new class Spawner : ObjectiveSpawner
        {
            [Serialize, PortableHash]
            public Garvetix.Generators.Simulation.SpawnedObjectSearch
                DestinationShipTag;
            [Serialize(Optional = true), PortableHash]
            public Garvetix.Generators.Simulation.SpawnedObjectSearch
                DestinationShipAreaTag;
            [Serialize(Optional = true), PortableHash]
            public bool GetTierFromTierField;

            [Serialize(Optional = true), PortableHash]
            public bool InvertGoTo;

            [Serialize(Optional = true), PortableHash]
            public float? InvertGoToDistance;

            [ObjectTextConstructor]
            public Spawner(ObjectTextSerializer s, IOTNode node)
            {
                s.ReflectiveRead(node, this);
                // Inverted mode requires a distance, so the tick check always has a threshold.
                if (InvertGoTo && !InvertGoToDistance.HasValue)
                    throw new DeserializeException("Must have InvertGoToDistance if InvertGoTo is true");

            }

            protected override Objective CreateObjectiveImpl(SimRoot sim, Mission mission,
                Halfling.Random.Rand rand, Garvetix.Generators.Simulation.SpawnedObjectCollection objects, Vector2 loc,
                out bool invalid)
            {
                // The target is chosen from the spawned objects by tag, using the spawn location
                // and random source.
                var destTag = objects.FindObject(this.DestinationShipTag, loc, rand);
                var destShip = new ObjectiveTargetShip(
                    sim.Game, sim.MapNode.UniqueID, destTag.UniqueID.Value);
                var destination = new GotoShipObjective(destShip);
                if (DestinationShipAreaTag != null)
                    destination.POIDoodadID = objects.FindObject(
                        this.DestinationShipAreaTag, loc, rand).UniqueID;
                // A tier is only set when requested and the simulation runs in career mode; it is
                // read at the centre of the target's location.
                if (GetTierFromTierField && sim.Mode is CareerSimModeManager career)
                    destination.Tier = career.TierFields.GetTier(destTag.Location.Center);
                destination.InvertGoTo = InvertGoTo;
                destination.InvertGoToDistance = InvertGoToDistance;
                // This spawner never marks the result invalid.
                invalid = false;
                return destination;
            }
        }
    }
}
