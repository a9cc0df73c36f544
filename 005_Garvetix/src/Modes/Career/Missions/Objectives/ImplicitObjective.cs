/*
 * Groups sub-objectives in an any-order container that starts completed and stays out of display,
 * reward, location, association and objective-search queries. Both constructors set Completion to
 * Completed, and Fail is overridden with an empty body, so sub-objectives cannot fail the
 * container through it. The nested Spawner builds the sub-objectives through the inherited spawner
 * logic and copies the tier combine settings onto the result.
 */
using Garvetix.Game;
using Garvetix.GalaxyMap;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling.Geometry;
using Halfling.Gui.Components.Text;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectText;
using Halfling.Timing;
using System;
using System.Collections.Generic;

namespace Garvetix.Modes.Career.Missions.Objectives
{
    [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Implicit")]
    class ImplicitObjective : AnyOrderObjective
    {
        public override string ScriptTypeName => "Implicit";

        public ImplicitObjective(IEnumerable<Objective> subObjectives) : base(subObjectives)
        {
            // The container starts completed; only its sub-objectives carry progress.
            Completion = CompletionState.Completed;
        }

        [GenericConstructor]
        protected ImplicitObjective(GenericSerialReader reader) : base(reader)
        {
            // Deserialization also forces Completed, so a loaded container matches a newly created
            // one.
            Completion = CompletionState.Completed;
        }

        /// <summary>
        /// The container produces no display lines of its own.
        /// </summary>
        public override void GetDisplayLines(
            List<DisplayLine> lines, GameRoot game, CompletionState parentState)
        {
        }

        public override void RefreshDisplayLines(GameRoot game)
        {
        }

        /// <summary>
        /// No reward lines are listed for the container.
        /// </summary>
        public override void GetRewardDisplayLines(
            List<(ITextProvider label, ITextProvider reward)> lines, GameRoot game,
            Dictionary<int, int> implicitFame = null)
        {
        }

        public override Time? GetTimeRemaining(GameRoot game)
        {
            return null;
        }

        public override bool CheckExpired(GameRoot game)
        {
            return false;
        }

        public override MapNode GetFirstMapNode(GameRoot game)
        {
            return null;
        }

        public override MapNode GetClosestMapNode(GameRoot game, out float closestDist)
        {
            // Zero distance is paired with a null node, so callers get no location.
            closestDist = 0;
            return null;
        }

        public override Halfling.Geometry.Circle? GetAreaLocation(GameRoot game)
        {
            return null;
        }

        public override bool IsShipAssociated(MetaShip ship)
        {
            return false;
        }

        public override bool IsPOIAssociated(POIDoodad poi)
        {
            return false;
        }

        public override bool IsMapNodeAssociated(MapNode node)
        {
            return false;
        }

        public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
        {
        }

        public override void GetImplicitFameReward(GameRoot game, Dictionary<int, int> implicitFame)
        {
            // Not included in the returned normal fame
        }

        public override void GetEnemyAllegiances(SimRoot sim, HashSet<int> enemyAllegiances)
        {
            // Not necessarily enemies
        }

        /// <summary>
        /// Returning false for any condition keeps searches from finding the container or its
        /// sub-objectives through it.
        /// </summary>
        public override bool HasObjective(Predicate<Objective> condition, bool activeOnly = false)
        {
            return false;
        }

        /// <summary>
        /// GetObjectives likewise adds nothing to the list.
        /// </summary>
        public override void GetObjectives<TObjective>(
            List<TObjective> objectives, Predicate<Objective> condition = null, bool activeOnly = false)
        {
        }

        public override bool OverridePrereqs(GameRoot game)
        {
            // This objective is just a container for other objectives, so never actually
            // accepted... not that it matters since it starts active.
            return true;
        }

        protected override void Fail()
        {
            // Sub objectives shouldn't be able to fail it
        }

        protected override int GetTypeIntegrityHash()
        {
            return 3648617;
        }

        [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Implicit")]
        [TrackMultipleReferences]
        [ReflectivePortableHashing(Explicit = true)]
        public new class Spawner : AnyOrderObjective.Spawner
        {
            protected override Objective CreateObjectiveImpl(SimRoot sim, Mission mission,
                Halfling.Random.Rand rand, Garvetix.Generators.Simulation.SpawnedObjectCollection objects, Vector2 loc,
                out bool invalid)
            {
                // The invalid flag comes straight from sub-objective creation.
                var objective = new ImplicitObjective(
                    CreateSubObjectives(sim, mission, rand, objects, loc, out invalid));
                // The tier settings are copied so the container combines sub-objective tiers as
                // configured.
                objective.TierCombineMode = this.TierCombineMode;
                objective.TierOffset = this.TierOffset;
                return objective;
            }
        }
    }
}
