/*
 * Queues an existing part for removal, tracks the resources its salvage is expected to drop, and
 * owns the SalvageJob that carries it out. Readiness has three states. A separate rule holds back
 * low-priority removals while other construction work is ready or any high-priority removal is
 * scheduled. Two per-ship static tables, keyed weakly by ship, hold the low-priority entries and a
 * count of ready high-priority ones; the constructor, RefreshReady and OnRemoved keep them up to
 * date. Health changes of the part recompute the expected drops and push the difference into the
 * construction manager's total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Crew;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Resources;


namespace Garvetix.Ships.Construction
{
    [TrackMultipleReferences(
        ExcludeSerializers = new Type[] { typeof(Halfling.Serialization.Binary.BinarySerializer) })]
    internal class QueuedPartDeconstruction : SimpleShipComponent, ConstructionManager.IQueuedConstructionMembers, Halfling.Serialization.Generic.IGenericSerializable
    {
        #region Nested types
        // No keeps the salvage job off the ship's job list; Partial and Full both schedule it.
        public enum ReadyState
        {
            No, Partial, Full
        }
        #endregion

        #region Fields
        // Expected resource drops per type, stored as positive amounts.
        private readonly Dictionary<ID<ResourceRules>, int>
            _anticipatedResourceDeltas = new Dictionary<ID<ResourceRules>, int>();

        // Low-priority entries per ship, added by the constructor and removed by OnRemoved.
        private static readonly ConditionalWeakTable<Ship, List<QueuedPartDeconstruction>> s_lowPriorityDeconstructions
            = new ConditionalWeakTable<Ship, List<QueuedPartDeconstruction>>();

        // Count of high-priority entries whose readiness is not No; while above zero, low-priority
        // entries stay at No.
        private static readonly ConditionalWeakTable<Ship, Halfling.Wrapper<int>> s_highPriorityReadyDeconstructions
            = new ConditionalWeakTable<Ship, Halfling.Wrapper<int>>();
        #endregion

        #region Properties
        public Part Part { get; }

        public SalvageJob SalvageJob { get; }

        public IReadOnlyDictionary<ID<ResourceRules>, int>
            AnticipatedResourceDeltas => this._anticipatedResourceDeltas;

        public ReadyState IsReady { get; private set; }
        #endregion

        #region Methods

        // Throws on null and otherwise creates an empty list for a ship that has none.
        public static IReadOnlyList<QueuedPartDeconstruction> GetLowPriorityDeconstructions(Ship ship)
        {
            if (ship == null)
            {
                throw new ArgumentNullException("ship");
            }
            return s_lowPriorityDeconstructions.GetOrCreateValue(ship);
        }
        #region Constructors
        public QueuedPartDeconstruction(Part part)
            : base(part.Ship)
        {
            Part = part;
            // During loading the part may not have a Sim yet, so the current serialization
            // operation supplies one.
            SimRoot sim = part.Sim ?? SerialState.CurrentOperation.GetCustomObject<SimRoot>();
            // AddCount accumulates, so a resource listed more than once in the rules sums its
            // drops.
            foreach (var resource in part.Rules.Resources)
            {
                int amount = sim.Nuggets.GetExpectedResourceDrop(resource.Item1, part, true, true);
                this._anticipatedResourceDeltas.AddCount(resource.Item1, amount);
            }

            SalvageJob = new SalvageJob(
                part, null, false, true, new MPValue<bool>(true));

            if (part.Rules.IsLowPriorityDeconstruction)
            {
                var lowPriorityDeconstructions = s_lowPriorityDeconstructions.GetOrCreateValue(Ship);
                lowPriorityDeconstructions.Add(this);
            }
            // Unsubscribed in OnRemoved.
            part.HealthChanged += OnPartHealthChanged;
        }

        // Loading goes through the main constructor, so low-priority registration and the health
        // subscription happen on load as well.
        [GenericConstructor]
        protected QueuedPartDeconstruction(Halfling.Serialization.Generic.GenericSerialReader reader)
            : this(reader.ReadFromPath<Part>("Part"))
        {
            if (reader.HasValueAt("SalvageJob"))
            {
                reader.ReadContentFromPath("SalvageJob", SalvageJob);
            }
        }
        void Halfling.Serialization.Generic.IGenericSerializable.WriteTo(
            Halfling.Serialization.Generic.GenericSerialWriter writer,
            ProgressTracker progressTracker,
            System.Reflection.MemberInfo member)
        {
            writer.WriteToPath("Part", Part);
            writer.WriteToPath("SalvageJob", SalvageJob);
        }
        #endregion

        #region IQueuedConstructionMembers
        // forceReady true maps to Full, false to No, and null to GetIsReady. A change between
        // Partial and Full touches neither the job nor the counter.
        void ConstructionManager.IQueuedConstructionMembers.RefreshReady(bool? forceReady)
        {
            var wasReady = this.IsReady;
            this.IsReady = forceReady != null
                ? (forceReady.GetValueOrDefault() ? ReadyState.Full : ReadyState.No)
                : GetIsReady();
            if (wasReady == ReadyState.No && this.IsReady != ReadyState.No)
            {
                Ship.Jobs.AddJob(this.SalvageJob);
                if (Part.Rules.IsLowPriorityDeconstruction == false)
                {
                    // GetValue creates the per-ship counter at 0 on first use.
                    var count = s_highPriorityReadyDeconstructions.GetValue(Ship, _ => new Halfling.Wrapper<int>(0));
                    count.Value++;
                }
            }
            else if (wasReady != ReadyState.No && this.IsReady == ReadyState.No)
            {
                Ship.Jobs.RemoveJob(this.SalvageJob, returnCrewImmediately: true);
                if (Part.Rules.IsLowPriorityDeconstruction == false)
                {
                    var count = s_highPriorityReadyDeconstructions.GetValue(Ship, _ => new Halfling.Wrapper<int>(0));
                    count.Value--;
                }
            }
        }

        // RefreshReady(false) runs first so a ready high-priority entry decrements the counter
        // before the entry leaves the queue.
        void ConstructionManager.IQueuedConstructionMembers.OnRemoved()
        {
            ((ConstructionManager.IQueuedConstructionMembers) this).RefreshReady(false);
            if (this.Part.Rules.IsLowPriorityDeconstruction)
            {
                var lowPriorityDeconstructions = s_lowPriorityDeconstructions.GetOrCreateValue(Ship);
                lowPriorityDeconstructions.Remove(this);
            }

            Part.HealthChanged -= OnPartHealthChanged;
        }
        #endregion

        // Checks in order: a destroyed part or one moved to another ship is Full; an inactive
        // manager gives No; the low-priority hold-back; then the underlying-part contiguity test;
        // anything else is Full.
        private ReadyState GetIsReady()
        {
            if (this.Part.IsDestroyed || this.Part.Ship != this.Ship)
            {
                return ReadyState.Full;
            }
            if (!this.Ship.ConstructionManager.IsActive)
            {
                return ReadyState.No;
            }

            // When the manager reports no high-priority parts, a low-priority removal gives No if
            // no sinks need resources and any queued construction, door or repair is ready, or if
            // any high-priority removal is ready.
            if (this.Part.Rules.IsLowPriorityDeconstruction && !this.Ship.ConstructionManager.HasHighPriorityParts)
            {
                ConstructionManager man = this.Ship.ConstructionManager;
                if (man.HasSinksNeedingResources == false
                    && (man.QueuedPartConstructions.Any((QueuedPartConstruction qpc) => qpc.IsReady)
                        || man.QueuedDoorConstructions.Any((QueuedDoorConstruction qdc) => qdc.IsReady)
                        || man.QueuedPartRepairs.Any((QueuedPartRepair qpr) => qpr.IsReady)))
                {
                    return ReadyState.No;
                }

                var count = s_highPriorityReadyDeconstructions.GetValue(Ship, _ => new Halfling.Wrapper<int>(0));
                if (count.Value > 0)
                {
                    return ReadyState.No;
                }
            }

            // Underlying parts without a temporary construction part are Full if the structure
            // stays contiguous; otherwise Partial while health is above 1 and No at 1, e.g. health
            // 3 gives Partial.
            if (this.Part.Rules.IsUnderlying && this.Part.Rules.TempConstructionPartPerTile == default)
            {
                if (this.Ship.StructureContiguity.WillRemainContiguousIfRemoved(this.Part))
                {
                    return ReadyState.Full;
                }
                return this.Part.Health > 1 ? ReadyState.Partial : ReadyState.No;
            }

            return ReadyState.Full;
        }

        // Runs only for positive health. Each resource's expected drop is recomputed and only the
        // difference goes to the manager, e.g. 8 to 5 sends -3.
        private void OnPartHealthChanged(Part part, int oldHealth, int newHealth)
        {
            if (newHealth > 0)
            {
                foreach (var valueTuple in part.Rules.Resources)
                {
                    var resource = valueTuple.Item1;
                    int old = this._anticipatedResourceDeltas.GetCount(resource);
                    int expected = part.Sim.Nuggets.GetExpectedResourceDrop(resource, part, true, true);
                    this._anticipatedResourceDeltas[resource] = expected;
                    Ship.ConstructionManager.AddAnticipatedResourceDelta(resource, expected - old);
                }

                // Reaching health 1 while Partial means the health > 1 test now fails, so
                // readiness is rechecked and temporary construction tiles are requested at the
                // part's location.
                if (newHealth == 1 && this.IsReady == ReadyState.Partial)
                {
                    ((ConstructionManager.IQueuedConstructionMembers) this).RefreshReady(null);
                    Ship.ConstructionManager.TrySpawnTempConstructionTiles(Part.Location);
                }
            }
        }
        #endregion
    }
}
