/*
 * Tracks one queued repair of a damaged part through a repair job, one resource sink per resource
 * in the part's rules, and the expected resource change per type. The construction manager drives
 * it through RefreshReady. When the repair becomes ready, RefreshReady adds the job; when it stops
 * being ready, it removes the job and cancels pending deliveries. OnRemoved forces that not-ready
 * path and detaches the health handler. Sinks accept resources only while the owner is ready and
 * pass them to the part's repair tracker, updating the expected shortfall here and in the manager.
 */
using Garvetix.Ships.Parts.Construction;
using Garvetix.Game.Multiplayer;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Crew.Jobs;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Construction {

    [TrackMultipleReferences(ExcludeSerializers = new[] { typeof(Halfling.Serialization.Binary.BinarySerializer) })]
    class QueuedPartRepair : SimpleShipComponent, ConstructionManager.IQueuedConstructionMembers, IGenericSerializable {
        
        public Part Part { get; }
        public RepairPartJob RepairJob { get; }
        public List<PartRepairSink> ResourceSinks { get; }
        public bool AllowPartialRepair { get; }

        public IReadOnlyDictionary<ID<ResourceRules>, int> AnticipatedResourceDeltas => _anticipatedResourceDeltas;
        // Negative values are resources still expected to be consumed. For example, a part needing
        // 12 of a type starts at -12, and receiving 5 moves it to -7.
        readonly Dictionary<ID<ResourceRules>, int> _anticipatedResourceDeltas = new();

        public bool IsReady { get; private set; }
        // Maps resource types to sinks. GetRepairSink can add sinks for types outside
        // ResourceSinks, and those never appear in that list.
        readonly Dictionary<ID<ResourceRules>, PartRepairSink> _sinksByType = new();


        public QueuedPartRepair(Part part, bool allowPartialRepair) : base(part.Ship) {

            Part = part;
            RepairJob = new(part);
            AllowPartialRepair = allowPartialRepair;

            var resourceSinks = new List<PartRepairSink>();
            ResourceSinks = resourceSinks;
            // Remaining needs come from the part's repair tracker, fetched or created, so the
            // anticipated amount covers only what is still missing.
            var tracker = PartRepairTracker.GetOrCreateRepairTracker(part);
            foreach (var (resType, _) in Part.Rules.Resources) {
                var sink = new PartRepairSink(this, resType);
                resourceSinks.Add(sink);
                _sinksByType.Add(resType, sink);
                int anticipatedResources = tracker.GetRemainingResourcesNeeded(resType);
                _anticipatedResourceDeltas.Add(resType, -anticipatedResources);
            }

            // The handler is detached in OnRemoved.
            part.HealthChanged += OnPartHealthChanged;
        }


        // Rebuilds through the main constructor, which recomputes sinks and deltas from the
        // tracker. AllowPartialRepair defaults to false when absent, and any saved job content is
        // loaded into the freshly built job.
        [GenericConstructor]
        protected QueuedPartRepair(GenericSerialReader reader) : this(
            reader.ReadFromPath<Part>("Part"),
            reader.ReadOptionalFromPath<bool>("AllowPartialRepair", false)
        ) {
            if (reader.HasValueAt("RepairJob"))
                reader.ReadContentFromPath("RepairJob", RepairJob);
        }

        // Creates and caches a sink on the first request for a type, so repeated calls with the
        // same type return the same sink.
        public PartRepairSink GetRepairSink(ID<ResourceRules> resourceType) {
            if (!_sinksByType.TryGetValue(resourceType, out var sink)) {
                sink = new PartRepairSink(this, resourceType);
                _sinksByType.Add(resourceType, sink);
            }
            return sink;
        }

        void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member) {
            writer.WriteToPath("Part", Part);
            writer.WriteToPath("RepairJob", RepairJob);
            writer.WriteToPath("AllowPartialRepair", AllowPartialRepair);
        }

        
        // Acts only on transitions: not ready to ready adds the job, and ready to not ready
        // removes it and cancels deliveries. A null forceReady falls back to GetIsReady.
        void ConstructionManager.IQueuedConstructionMembers.RefreshReady(bool? forceReady) {

            bool wasReady = IsReady;
            IsReady = forceReady ?? GetIsReady();
            if (!wasReady && IsReady) {
                Ship.Jobs.AddJob(RepairJob);
            } else if (wasReady && !IsReady) {
                Ship.Jobs.RemoveJob(RepairJob, true);

                // Cancel deliveries to repair resource sinks
                foreach (var sink in ResourceSinks) {
                    // The jobs are copied into a list before cancelling, then sorted by ManualID
                    // so they are cancelled in a fixed order. The sort requires every job to have
                    // a ManualID.
                    var jobs = new List<ResourceTransferJob>(
                        ResourceTransferJob.GetTransferJobsFor(sink, MPValueType.Confirmed)
                    );
                    jobs.Sort((j1, j2) => j1.ManualID!.Value.CompareTo(j2.ManualID!.Value));
                    foreach (var job in jobs)
                        job.Cancel();
                }
            }
        }

        void ConstructionManager.IQueuedConstructionMembers.OnRemoved() {
            ((ConstructionManager.IQueuedConstructionMembers)this).RefreshReady(false);
            Part.HealthChanged -= OnPartHealthChanged;
        }

        bool GetIsReady() {
            // Ready only while the part still belongs to this ship and the ship's construction
            // manager is active.
            return Part.Ship == Ship && Ship.ConstructionManager.IsActive;
        }

        void OnPartHealthChanged(Part part, int oldHealth, int newHealth) {
            // At full health the manager cancels the repair. Above zero but below max, each type's
            // delta is recomputed and the manager receives only the difference; for example, -8
            // becoming -5 adds 3. At zero or below, nothing is updated.
            if (newHealth >= part.Rules.MaxHealth) {
                Ship.ConstructionManager.CancelRepairPart(part);
            } else if (newHealth > 0) {
                var tracker = PartRepairTracker.GetOrCreateRepairTracker(part);
                foreach (var (resType, _) in Part.Rules.Resources) {
                    int oldDelta = _anticipatedResourceDeltas.GetCount(resType);
                    int newDelta = -tracker.GetRemainingResourcesNeeded(resType);
                    _anticipatedResourceDeltas[resType] = newDelta;
                    Ship.ConstructionManager.AddAnticipatedResourceDelta(resType, newDelta - oldDelta);
                }
            }
        }


        public class PartRepairSink : IResourceSink {

            public QueuedPartRepair Owner { get; }
            public ID<ResourceRules> ResourceType { get; }

            /// <summary>
            /// The simulation is reported only while the owner is ready; otherwise it is null.
            /// </summary>
            public Simulation.SimRoot? Sim => Owner.IsReady ? Owner.Sim : null;
            public Ship Ship => Owner.Ship;

            public string Name => Localization.Strings.FormatText("Jobs/ForRepairsFmt", Owner.Part.Rules.NameKey.Text);

            public Vector2 Center => Owner.Part.PhysicalRect.Rect.Center;
            public bool AllowExternalDelivery => true;
            public bool IsConstructionSink => true;
            public bool AllowPartialConstruction => Owner.AllowPartialRepair;

            public bool CanReceive => Owner.IsReady;


            public PartRepairSink(QueuedPartRepair qpr, ID<ResourceRules> resourceType) {
                Owner = qpr;
                ResourceType = resourceType;
            }


            /// <summary>
            /// The allowPreferredTypeMismatch argument is ignored; only an exact type match can
            /// return capacity.
            /// </summary>
            public int GetRemainingCapacity(ID<ResourceRules> resourceType, bool allowPreferredTypeMismatch) {
                if (resourceType != ResourceType)
                    return 0;
                if (!Owner.Part.ExistsInSim(Owner.Sim) || Owner.Part.DamageFraction <= 0)
                    return 0;
                var tracker = PartRepairTracker.GetOrCreateRepairTracker(Owner.Part);
                return tracker.GetRemainingResourcesNeeded(resourceType);
            }

            public Destination GetDeliveryDestination(CrewSoul? crew, Destination? pickupDest) {
                // Crew deliveries land at a random point inside the part's rectangle inflated by
                // -0.25, which shrinks it. Deliveries without crew target the center.
                var pos = crew is not null
                    ? Ship.Rand.PointInside(Owner.Part.PhysicalRect.Rect.Inflate(-0.25f))
                    : Center;
                return new(Owner.Ship, pos);
            }

            public int? GetBaseRolePriority(Roles.Role? role, ID<ResourceRules> resourceType) {
                int priority;
                // The role's priority for the associated part and RepairPartJob.FakeComponentID is
                // used if found; with no role or no entry, DefaultRepairPriority applies. A result
                // of zero or below becomes null.
                if (Owner.Ship.Rules.AssociateRepairJobWithPart != null) {
                    var priorityKey = new Roles.PriorityKey(Owner.Ship.Rules.AssociateRepairJobWithPart.Value, RepairPartJob.FakeComponentID);
                    if (role == null || !role.Priorities.TryGetValue(priorityKey, out priority))
                        priority = Owner.Ship.Rules.DefaultRepairPriority;
                } else {
                    priority = Owner.Ship.Rules.DefaultRepairPriority;
                }
                return priority > 0 ? priority : null;
            }

            public int GetSortPriority(bool externalDelivery, MPValueType valueType) {
                return (int)ResourceTransferJob.SortKey.RepairJobs;
            }

            /// <summary>
            /// Readiness is checked again here, so resources arriving after the repair stopped
            /// being ready are refused with 0. The amount the tracker used, not the amount offered,
            /// is added to both the local delta and the manager's.
            /// </summary>
            public int ReceiveResources(ID<ResourceRules> resourceType, int amount, bool sticky, bool playSound) {
                if (resourceType != ResourceType || !Owner.IsReady)
                    return 0;
                if (!Owner.Part.ExistsInSim(Owner.Sim) || Owner.Part.DamageFraction <= 0)
                    return 0;
                var tracker = PartRepairTracker.GetOrCreateRepairTracker(Owner.Part);
                int used = tracker.ReceiveResources(resourceType, amount, playSound);
                Owner._anticipatedResourceDeltas.AddCount(resourceType, used);
                Owner.Ship.ConstructionManager.AddAnticipatedResourceDelta(resourceType, used);
                return used;
            }

        }
        
    }
}
