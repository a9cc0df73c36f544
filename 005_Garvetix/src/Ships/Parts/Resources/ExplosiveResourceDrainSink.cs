/*
 * Tracks how much explosive resource drain a component can absorb, as a budget that refills over
 * logical simulation time up to a buffed cap. A static registry keyed by resource type and then by
 * part holds the sinks that are currently operational. OnOperational fills the budget and
 * registers the sink, and OnNonOperational removes it again, throwing if it was never registered,
 * so the two calls must come in pairs. Callers find a part's sinks through GetAllOfTypeOnPart,
 * read AvailableDrainSink, and report absorbed amounts through RecordDrain.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Garvetix.Simulation.MediaEffects;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Resources
{
    class ExplosiveResourceDrainSink : OperationalPartComponent
    {
        /// <summary>
        /// The ConditionalWeakTable does not keep a Part alive, so a part's sink list can be
        /// dropped once the part itself is collected.
        /// </summary>
        private static readonly ConcurrentDictionary<ID<ResourceRules>, ConditionalWeakTable<Part, List<ExplosiveResourceDrainSink>>> s_partResourceDrainSinks = new();

        /// <summary>
        /// Budget left just after the last drain. Recovery is computed lazily from this value and
        /// its timestamp instead of being ticked.
        /// </summary>
        private int _mostRecentDrainRemaining;
        private Time _mostRecentDrainTime;

        public ExplosiveResourceDrainSinkRules Rules
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => Unsafe.As<ExplosiveResourceDrainSinkRules>(base.Rules);
        }

        public ID<ResourceRules> ResourceType => Rules.ResourceType;

        public int AvailableDrainSink
        {
            get
            {
                // Elapsed time is floored at Time.Epsilon so it is always positive, including for
                // a read in the same instant as a drain.
                var timeSinceMostRecentDrain = Mathx.Max(Sim.LogicalTime - _mostRecentDrainTime, Time.Epsilon);
                // Example: 2 remaining, 3 time units elapsed and a rate of 1.5 give 6.5. A cap of
                // 10 then yields 6 after truncation to int.
                var drainSinkRecoveredFull = _mostRecentDrainRemaining + timeSinceMostRecentDrain * Rules.RecoveryRate.GetValue(Part);
                return (int)Mathx.Min(drainSinkRecoveredFull, Rules.AbsorbsResourceDrain.GetValue(Part));
            }
        }

        public ExplosiveResourceDrainSink(ExplosiveResourceDrainSinkRules rules)
            : base(rules)
        {
        }

        public void RecordDrain(int amount)
        {
            // Example: with 6 available, draining 4 stores 2 at the current time. The amount is
            // not bounded by what is available, so the stored value can go below zero, and
            // recovery then starts from that negative value.
            _mostRecentDrainRemaining = AvailableDrainSink - amount;
            _mostRecentDrainTime = Sim.LogicalTime;
        }

        public static IEnumerable<ExplosiveResourceDrainSink> GetAllOfTypeOnPart(ID<ResourceRules> resourceType, Part part)
        {
            if (part is null)
                throw new ArgumentNullException(nameof(part));

            if (s_partResourceDrainSinks.TryGetValue(resourceType, out var partDrainSinksOfType) && partDrainSinksOfType.TryGetValue(part, out var drainSinks))
            {
                // Returns the registry's own list rather than a copy, so later registrations show
                // through it.
                return drainSinks;
            }
            else
            {
                return Enumerable.Empty<ExplosiveResourceDrainSink>();
            }
        }

        protected sealed override void OnOperational()
        {
            // Each return to operation starts with a full budget.
            _mostRecentDrainRemaining = Rules.AbsorbsResourceDrain.GetValue(Part);
            _mostRecentDrainTime = Sim.LogicalTime;

            var drainSinksOfType = s_partResourceDrainSinks.GetOrAdd(ResourceType, _ => new());
            var drainSinks = drainSinksOfType.GetValue(Part, _ => new());
            drainSinks.Add(this);
        }

        protected sealed override void OnNonOperational()
        {
            // Fails if the type, part or instance entry is missing, which happens when this call
            // is not preceded by a matching OnOperational.
            if (!s_partResourceDrainSinks.TryGetValue(ResourceType, out var partDrainSinksOfType) ||
                !partDrainSinksOfType.TryGetValue(Part, out var drainSinks) ||
                !drainSinks.Remove(this))
            {
                throw new InvalidOperationException("Was not associated with part.");
            }
        }
    }

    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "ExplosiveResourceDrainSink")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class ExplosiveResourceDrainSinkRules : OperationalPartComponentRules
    {
        [Serialize, PortableHash]
        public BuffableInt AbsorbsResourceDrain;

        [Serialize]
        [PortableHash]
        public ID<ResourceRules> ResourceType;

        [Serialize(Optional = true)]
        [PortableHash]
        public BuffableFloat RecoveryRate = (BuffableFloat)float.PositiveInfinity;

        public override PartComponent CreateComponent() => new ExplosiveResourceDrainSink(this);
    }
}
