/*
 * Queues one part for construction or repair on a ship and lets resource deliveries feed that part
 * through one sink per resource type. The constructor works out the resources still expected to be
 * consumed: only the remainder if a matching part is already under construction, the full rule
 * cost if nothing occupies the spot, and nothing if a finished part is there. Sinks accept
 * resources only while the entry is ready. Each accepted amount goes to the part's construction
 * tracker and moves both this entry's expected deltas and the construction manager's total toward
 * zero. The manager calls RefreshReady, which adds the construction job when the entry becomes
 * ready; when it stops being ready, it removes the job, cancels confirmed transfers to the sinks
 * and clears the blocked flag. Only the part, the flags and the job are serialized; the deltas and
 * sinks are rebuilt by the constructor on load.
 */
using System;
using System.Collections.Generic;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Construction;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;


namespace Garvetix.Ships.Construction
{
    [TrackMultipleReferences(
        ExcludeSerializers = new Type[] { typeof(Halfling.Serialization.Binary.BinarySerializer) })]
    internal partial class QueuedPartConstruction : SimpleShipComponent, ConstructionManager.IQueuedConstructionMembers, Halfling.Serialization.Generic.IGenericSerializable
    {
        #region Fields
        // Backing field for IsBlocked; write through the property so the blocked and unblocked
        // events fire on each transition.
        private bool p_isBlocked;
        // Expected change to ship resources per type, stored as negatives for amounts still to be
        // consumed. ReceiveResources adds accepted amounts, so a need of 10 with 4 received reads
        // -10 + 4 = -6.
        private readonly Dictionary<ID<ResourceRules>, int>
            _anticipatedResourceDeltas = new Dictionary<ID<ResourceRules>, int>();

        // Sinks indexed by resource type: seeded by the constructor and extended by
        // GetConstructionSink for types not in the rules.
        private readonly Dictionary<ID<ResourceRules>, PartConstructionSink> _sinksByType =
            new Dictionary<ID<ResourceRules>, PartConstructionSink>();
        #endregion

        #region Events

        // Raised only when IsBlocked changes from false to true.
        public event EventHandler<QueuedPartConstruction> ConstructionBlocked;

        // Raised only when IsBlocked changes from true to false, including the reset in
        // RefreshReady.
        public event EventHandler<QueuedPartConstruction> ConstructionUnblocked;
        #endregion

        #region Properties
        public PartInfo Part { get; }

        public ConstructPartJob ConstructionJob { get; }

        // Holds only the sinks made in the constructor; ones created later by GetConstructionSink
        // are not added, so RefreshReady's transfer cancellation covers just these.
        public IReadOnlyList<PartConstructionSink> ResourceSinks { get; }

        public bool IsUnderlying { get; }

        public bool IsRepair { get; }

        public bool AllowPartialConstruction { get; }

        public IReadOnlyDictionary<ID<ResourceRules>, int>
            AnticipatedResourceDeltas => this._anticipatedResourceDeltas;

        // Changed only by RefreshReady; while false, every sink refuses resources.
        public bool IsReady { get; private set; }

        // Set by a sink's CanReceive after each blockage test, and forced to false when the entry
        // stops being ready.
        public bool IsBlocked
        {
            get
            {
                return this.p_isBlocked;
            }
            set
            {
                if (value != this.p_isBlocked)
                {
                    this.p_isBlocked = value;
                    if (value)
                    {
                        ConstructionBlocked?.Invoke(this, this);
                    }
                    else
                    {
                        ConstructionUnblocked?.Invoke(this, this);
                    }
                }
            }
        }
        #endregion

        #region Constructors

        public QueuedPartConstruction(
            Ship ship, PartInfo part, bool isUnderlying, bool isRepair, bool allowPartialConstruction)
            : base(ship)
        {
            Part = part;
            IsUnderlying = isUnderlying;
            IsRepair = isRepair;
            AllowPartialConstruction = allowPartialConstruction;
            // A tracker exists only when a part with the same position is still under
            // construction; hasExistingPart separates "finished part present" from "empty spot".
            PartConstructionTracker tracker = GetTracker(out bool hasExistingPart);

            if (tracker != null)
            {
                // Partly built part: anticipate only what it still needs, e.g. 4 of 10 delivered
                // gives -6.
                foreach (var key in part.Rules.ResourcesMinusUnderlying.Keys)
                {
                    this._anticipatedResourceDeltas.Add(key, -tracker.GetRemainingResourcesNeeded(key));
                }
            }
            else if (!hasExistingPart)
            {
                // Empty spot: anticipate the full rule cost, e.g. a cost of 20 gives -20. A
                // finished part already there records no deltas.
                foreach (var (key, value) in part.Rules.ResourcesMinusUnderlying)
                {
                    this._anticipatedResourceDeltas.Add(key, -value);
                }
            }

            // Created up front but scheduled on the ship only when RefreshReady sees the entry
            // become ready.
            ConstructionJob = new ConstructPartJob(part);
            var sinks = new List<PartConstructionSink>();
            this.ResourceSinks = sinks;
            foreach (ID<ResourceRules> resourceType in this.Part.Rules.ResourcesMinusUnderlying.Keys)
            {
                var sink = new PartConstructionSink(this, resourceType);
                sinks.Add(sink);
                this._sinksByType.Add(resourceType, sink);
            }
        }
        #endregion

        #region Methods
        // Adapts this queued construction to the resource delivery system for one resource type;
        // every query reads the owner's current state.
        public class PartConstructionSink : IResourceSink
        {
            public QueuedPartConstruction Owner { get; }
            public ID<ResourceRules> ResourceType { get; }

            public SimRoot Sim
            {
                get
                {
                    // Returns null while the owner is not ready.
                    return !this.Owner.IsReady ? null : this.Owner.Sim;
                }
            }

            public Ship Ship
            {
                get
                {
                    return this.Owner.Ship;
                }
            }
            public string Name
            {
                get
                {
                    PartInfo part = this.Owner.Part;
                    return Strings.FormatText("Jobs/ForConstructionFmt", part.Rules.NameKey.Text);
                }
            }

            public Vector2 Center
            {
                get
                {
                    PartInfo part = this.Owner.Part;
                    // Center of the physical rect, also the fallback drop point in
                    // GetDeliveryDestination.
                    return ((Rect)part.PhysicalRect).Center;
                }
            }

            public bool AllowExternalDelivery => true;

            public bool IsConstructionSink => true;

            public bool AllowPartialConstruction => this.Owner.AllowPartialConstruction;

            /// <summary>
            /// Reading this property has a side effect: once the owner is ready, each call reruns
            /// the blockage test and updates the owner's IsBlocked, which may raise its events.
            /// </summary>
            public bool CanReceive
            {
                get
                {
                    if (!this.Owner.IsReady)
                    {
                        return false;
                    }

                    var isBlocked = ShipUpdateInfo.TestBlockage(this.Owner.Ship, this.Owner.Part.Rect, false);
                    this.Owner.IsBlocked = isBlocked;
                    return !isBlocked;
                }
            }

            public PartConstructionSink(QueuedPartConstruction qpc, ID<ResourceRules> resourceType)
            {
                Owner = qpc;
                ResourceType = resourceType;
            }

            /// <summary>
            /// Capacity is 0 for another resource type, the tracker's remainder for a partly built
            /// part, and 0 when a finished part occupies the spot. Otherwise it is the full rule
            /// amount, or 0 if the rules do not list the type.
            /// </summary>
            public int GetRemainingCapacity(ID<ResourceRules> resourceType, bool allowPreferredTypeMismatch)
            {
                if (resourceType != this.ResourceType)
                {
                    return 0;
                }

                PartConstructionTracker tracker = this.Owner.GetTracker(out bool hasExistingPart);

                if (tracker != null)
                {
                    return tracker.GetRemainingResourcesNeeded(resourceType);
                }

                // if there already is a part there, then limit resource transfers
                return hasExistingPart ? 0 : this.Owner.Part.Rules.ResourcesMinusUnderlying.GetValueOrDefault(resourceType);
            }

            public Destination GetDeliveryDestination(CrewSoul crew, Destination? pickupDest)
            {
                // A random point inside the physical rect shrunk by Inflate(-0.25f) when the crew
                // member has a Form; otherwise the rect's center.
                var offset = crew?.Form?.Rand.PointInside(
                    ((Rect)this.Owner.Part.PhysicalRect).Inflate(-0.25f)) ?? this.Center;
                return new Destination(this.Owner.Ship, offset);
            }

            /// <summary>
            /// Looks up the role's priority for the pair (AssociateConstructJobWithPart,
            /// FakeComponentID). It falls back to the ship's default construction priority when
            /// there is no role, no entry or no association.
            /// </summary>
            public int? GetBaseRolePriority(Role role, ID<ResourceRules> resourceType)
            {
                int priority;
                if (this.Owner.Ship.Rules.AssociateConstructJobWithPart != null)
                {
                    var key = new PriorityKey(
                        this.Owner.Ship.Rules.AssociateConstructJobWithPart.Value,
                        ConstructPartJob.FakeComponentID);
                    if (role == null || !role.Priorities.TryGetValue(key, out priority))
                    {
                        priority = this.Owner.Ship.Rules.DefaultConstructPriority;
                    }
                }
                else
                {
                    priority = this.Owner.Ship.Rules.DefaultConstructPriority;
                }

                // A non-positive priority returns null, e.g. a default of 0 yields null.
                return priority <= 0 ? null : priority;
            }

            public int GetSortPriority(bool externalDelivery, MPValueType valueType)
            {
                // Fixed sort priority, whatever the delivery kind or value type.
                return 14;
            }

            /// <summary>
            /// Rejects wrong types and not-ready owners. GetOrCreatePart may create the part, and
            /// the tracker decides how much is accepted. The accepted count is added to both this
            /// entry and the manager total so they stay in step; with -10 expected and 4 accepted,
            /// both move by +4.
            /// </summary>
            public int ReceiveResources(ID<ResourceRules> resourceType, int amount, bool sticky, bool playSound)
            {
                if (resourceType != ResourceType || Owner.IsReady == false)
                {
                    return 0;
                }
                Part part = Owner.ConstructionJob.GetOrCreatePart();
                if (part == null)
                {
                    return 0;
                }

                var tracker = PartConstructionTracker.GetConstructionTracker(part);
                int numAccepted = tracker.ReceiveResources(resourceType, amount, playSound, Owner.ConstructionJob);
                Owner._anticipatedResourceDeltas.AddCount(resourceType, numAccepted);
                Owner.Ship.ConstructionManager.AddAnticipatedResourceDelta(resourceType, numAccepted);
                return numAccepted;
            }
        }

        // Loading rebuilds through the main constructor, taking the ship from the current
        // serialization operation; IsRepair and AllowPartialConstruction default to false when
        // absent. The saved job content is then read into the freshly created job.
        [GenericConstructor]
        protected QueuedPartConstruction(Halfling.Serialization.Generic.GenericSerialReader reader)
            : this(SerialState.CurrentOperation.GetCustomObject<Ship>(), reader.ReadFromPath<PartInfo>("Part"),
                reader.ReadFromPath<bool>("IsUnderlying"),
                reader.ReadOptionalFromPath<bool>("IsRepair", false),
                reader.ReadOptionalFromPath<bool>("AllowPartialConstruction", false))
        {
            if (reader.HasValueAt("ConstructionJob"))
            {
                reader.ReadContentFromPath("ConstructionJob", ConstructionJob);
            }
        }

        // Returns the existing sink for a type or creates and caches one, so repeated calls give
        // the same instance.
        public PartConstructionSink GetConstructionSink(ID<ResourceRules> resourceType)
        {
            if (!this._sinksByType.TryGetValue(resourceType, out PartConstructionSink sink))
            {
                sink = new PartConstructionSink(this, resourceType);
                this._sinksByType.Add(resourceType, sink);
            }

            return sink;
        }

        public PartConstructionTracker GetTracker(out bool hasExistingPart)
        {
            // IMPORTANT: even though we're simply checking the position, it's ONLY equivalent to
            // doing an extact check if the things we're trying to construct are all rectangles;
            // otherwise, we would need to check that the existing part has exactly the same outline
            // as the new part
            Part existingPart = Ship.Parts.GetExactPart(Part, PartRectType.Normal);
            // A finished part yields null with hasExistingPart true; only a part under
            // construction supplies a tracker.
            if (existingPart != null)
            {
                hasExistingPart = true;
                return existingPart.IsUnderConstruction ?PartConstructionTracker.GetConstructionTracker(existingPart) : null;
            }

            hasExistingPart = false;
            return null;
        }
        // Writes the same five paths the reading constructor reads. IsReady is not saved, so a
        // loaded entry starts not ready until the next RefreshReady.
        void Halfling.Serialization.Generic.IGenericSerializable.WriteTo(
            Halfling.Serialization.Generic.GenericSerialWriter writer,
            Halfling.Serialization.ProgressTracker progressTracker,
            System.Reflection.MemberInfo member)
        {
            writer.WriteToPath("Part", Part);
            writer.WriteToPath("IsUnderlying", IsUnderlying);
            writer.WriteToPath("IsRepair", IsRepair);
            writer.WriteToPath("ConstructionJob", ConstructionJob);
            writer.WriteToPath("AllowPartialConstruction", AllowPartialConstruction);
        }

        #region IQueuedConstructionMembers
        // forceReady, when given, overrides the computed readiness. Only a change in readiness
        // adds or removes work; staying ready or staying unready does nothing.
        void ConstructionManager.IQueuedConstructionMembers.RefreshReady(bool? forceReady)
        {
            var wasReady = this.IsReady;
            this.IsReady = forceReady ?? GetIsReady();
            if (!wasReady && this.IsReady)
            {
                this.Ship.Jobs.AddJob(ConstructionJob);
            }
            else if (wasReady && !this.IsReady)
            {
                // Crew on the job are returned at once rather than finishing it.
                Ship.Jobs.RemoveJob(ConstructionJob, returnCrewImmediately: true);
                foreach (PartConstructionSink sink in this.ResourceSinks)
                {
                    // Confirmed transfer jobs are copied into a list and cancelled in ascending
                    // ManualID order; every job must carry a ManualID, since .Value is read
                    // without a check.
                    var toCancel = new List<ResourceTransferJob>(ResourceTransferJob.GetTransferJobsFor(sink, MPValueType.Confirmed));
                    toCancel.Sort(
                        delegate (ResourceTransferJob j1, ResourceTransferJob j2)
                        {
                            CommandID? i = j1.ManualID;
                            CommandID j = i.Value;
                            return j.CompareTo(j2.ManualID.Value);
                        });
                    foreach (ResourceTransferJob job in toCancel)
                    {
                        job.Cancel(int.MaxValue);
                    }
                }

                // Clears any blockage so a later CanReceive starts from unblocked, raising
                // ConstructionUnblocked if the entry was blocked.
                this.IsBlocked = false;
            }
        }

        // Forcing not-ready removes the job and cancels pending transfers before the entry is
        // dropped.
        void ConstructionManager.IQueuedConstructionMembers.OnRemoved()
        {
            ((ConstructionManager.IQueuedConstructionMembers) this).RefreshReady(false);
        }
        #endregion
        #endregion
    }
}
