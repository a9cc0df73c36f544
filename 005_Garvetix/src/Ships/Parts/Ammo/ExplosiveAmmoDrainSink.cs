/*
 * Tracks a pool of drain capacity for each part and ammo type. The pool refills over logical time
 * up to a buffed maximum. When the component becomes operational, the pool starts full and the
 * component adds itself to a static registry keyed by ammo type and then by part. Going
 * non-operational removes it, and GetAllOfTypeOnPart reads the same registry. RecordDrain stores
 * only the remaining amount and when it was recorded, so AvailableDrainSink works out the
 * recovered value each time it is read.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Ammo
{
    internal class ExplosiveAmmoDrainSink : OperationalPartComponent
    {
        /// <summary>
        /// The ConditionalWeakTable holds parts weakly, so an entry here does not keep a part
        /// alive.
        /// </summary>
        private static readonly ConcurrentDictionary<ID<AmmoRules>, ConditionalWeakTable<Part, List<ExplosiveAmmoDrainSink>>> s_partAmmoDrainSinks = new ();

        private int _mostRecentDrainRemaining;
        private Time _mostRecentDrainTime;
        
        public ExplosiveAmmoDrainSinkRules Rules { get; }
        public ID<AmmoRules> AmmoType => Rules.AmmoType;
        
        public int AvailableDrainSink
        {
            get
            {
                // Elapsed time is floored at Time.Epsilon so that the default infinite
                // RecoveryRate never meets zero, since 0 times infinity is NaN. Example: 2
                // remaining, a rate of 0.5 and 4 time units elapsed give 4, capped at
                // AbsorbsAmmoDrain.
                double timeSinceLastUpdate = Math.Max(
                    (double)(Sim.LogicalTime - _mostRecentDrainTime),
                    (double)Time.Epsilon);
                double newDrain = _mostRecentDrainRemaining + timeSinceLastUpdate * Rules.RecoveryRate.GetValue(Part);
                return (int)Math.Min(newDrain, Rules.AbsorbsAmmoDrain.GetValue(Part));
            }
        }

        public ExplosiveAmmoDrainSink(ExplosiveAmmoDrainSinkRules rules) : base(rules)
        {
            Rules = rules;
        }

        public void RecordDrain(int amount)
        {
            // If amount exceeds what is available, the remaining value goes negative and must
            // recover past zero before any capacity shows again.
            _mostRecentDrainRemaining = AvailableDrainSink - amount;
            _mostRecentDrainTime = Sim.LogicalTime;
        }

        public static IEnumerable<ExplosiveAmmoDrainSink> GetAllOfTypeOnPart(ID<AmmoRules> ammoType, Part part)
        {
            if (part is null)
            {
                throw new ArgumentNullException(nameof(part));
            }
            
            if (s_partAmmoDrainSinks.TryGetValue(ammoType, out var byPart)
                && byPart.TryGetValue(part, out List<ExplosiveAmmoDrainSink>? sinks))
            {
                // This returns the registry's own list, which later OnOperational and
                // OnNonOperational calls change.
                return sinks;
            }

            return Enumerable.Empty<ExplosiveAmmoDrainSink>();
        }

        protected sealed override void OnOperational()
        {
            // The pool starts full each time the component becomes operational.
            _mostRecentDrainRemaining = Rules.AbsorbsAmmoDrain.GetValue(Part);
            _mostRecentDrainTime = Sim.LogicalTime;
            
            var byPart = s_partAmmoDrainSinks.GetOrAdd(AmmoType,
                _ => new ConditionalWeakTable<Part, List<ExplosiveAmmoDrainSink>>());
            var sinks = byPart.GetValue(Part, _ => new List<ExplosiveAmmoDrainSink>());
            sinks.Add(this);
        }

        protected sealed override void OnNonOperational()
        {
            if (!s_partAmmoDrainSinks.TryGetValue(AmmoType, out var byPart)
                || !byPart.TryGetValue(Part, out List<ExplosiveAmmoDrainSink>? sinks)
                || !sinks.Remove(this))
            {
                // This throws if the sink was never added or was already removed, for example when
                // OnNonOperational runs twice.
                throw new InvalidOperationException("Was not associated with part.");
            }
        }
    }
}
