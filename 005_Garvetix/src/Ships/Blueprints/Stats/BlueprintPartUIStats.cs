/*
 * Keeps a per-ship running total of min, ideal and provided values for each UIStat. The total is
 * shared through a static table keyed by ship. Each part adds its contribution when attached,
 * subtracts it when detaching, and on any buff change swaps its old contribution for a freshly
 * computed one. This keeps each total equal to the sum of the attached parts' current values.
 * Detach and buff handling throw if attach was never recorded for that ship and stat.
 */
using System;
using System.Runtime.CompilerServices;
using Garvetix.Ships.Buffs;

namespace Garvetix.Ships.Blueprints.Stats
{
    /// <summary>
    /// A stat that will be displayed on the ship details and upgrade dialogues.
    /// </summary>
    internal class BlueprintPartUIStats : BlueprintPartComponent
    {
        #region Static Fields

        /// <summary>
        /// Shared by every instance, with one dictionary per ship; being a ConditionalWeakTable, it
        /// does not keep a ship alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Ship, System.Collections.Generic.Dictionary<UIStat, UIStatTotals>> s_shipStats
            = new ConditionalWeakTable<Ship, System.Collections.Generic.Dictionary<UIStat, UIStatTotals>>();

        #endregion Static Fields

        #region Fields

        /// <summary>
        /// This part's last contribution, kept so exactly that amount can be subtracted later.
        /// </summary>
        private UIStatTotals _curTotals;

        #endregion Fields

        #region Properties

        public BlueprintPartUIStatsRules Rules { get; }

        #endregion Properties

        #region Constructors

        public BlueprintPartUIStats(BlueprintPartUIStatsRules rules) :
            base(rules)
        {
            Rules = rules;
        }

        #endregion Constructors

        #region Methods

        #region Public
        /// <summary>
        /// Returns a new empty UIStatTotals when the ship or stat has no entry; that value is not
        /// stored.
        /// </summary>
        public static UIStatTotals GetStatsForShip(Ship ship, UIStat stat)
        {
            if (ship == null) throw new ArgumentNullException(nameof(ship));
            if (s_shipStats.TryGetValue(ship, out var stats))
            {
                if (stats.TryGetValue(stat, out var ret))
                    return ret;
            }
            return new UIStatTotals();
        }
        #endregion Public

        #region Protected

        protected override void OnPartAttached()
        {
            // Computed from the part's current state, including its buffs.
            _curTotals = new UIStatTotals(
                Rules.Min.GetValue(Part),
                Rules.Ideal.GetValue(Part),
                Rules.Provided.GetValue(Part));

            if (!s_shipStats.TryGetValue(Ship, out var stats))
            {
                s_shipStats.Add(Ship, stats = new System.Collections.Generic.Dictionary<UIStat, UIStatTotals>());
            }

            // A stat not yet seen leaves statTotal at its default, and the first contribution is
            // added to that.
            stats.TryGetValue(Rules.Stat, out var statTotal);
            statTotal += _curTotals;
            // The new total must be written back for GetStatsForShip to see it.
            stats[Rules.Stat] = statTotal;

            // Any buff add, update or removal on the part recomputes this contribution.
            Part.BuffAdded += OnBuffsChanged;
            Part.BuffUpdated += OnBuffsChanged;
            Part.BuffRemoved += OnBuffsChanged;
        }

        protected override void OnPartDetaching()
        {
            if (!s_shipStats.TryGetValue(Ship, out var stats))
            {
                throw new Exception("Ship didn't have any stats!");
            }

            if (!stats.TryGetValue(Rules.Stat, out var statTotal))
            {
                throw new Exception($"Ship didn't have any stats of type {Rules.Stat}!");
            }

            // Subtracts what this part last added, e.g. a total of 13 with this part's 8 drops to
            // 5.
            statTotal -= _curTotals;
            stats[Rules.Stat] = statTotal;
            _curTotals = new UIStatTotals();

            // Unsubscribing stops a detached part from changing the ship's totals.
            Part.BuffAdded -= OnBuffsChanged;
            Part.BuffUpdated -= OnBuffsChanged;
            Part.BuffRemoved -= OnBuffsChanged;
        }

        #endregion Protected

        #region Private

        /// <summary>
        /// Recomputes the whole contribution from the part rather than applying the changed buff:
        /// an old provided value of 5 becoming 8 moves a total of 10 to 13.
        /// </summary>
        private void OnBuffsChanged(BuffType arg1, float arg2)
        {
            if (!s_shipStats.TryGetValue(Ship, out var stats))
            {
                throw new Exception("Ship didn't have any stats!");
            }

            if (!stats.TryGetValue(Rules.Stat, out var statTotal))
            {
                throw new Exception($"Ship didn't have any stats of type {Rules.Stat}!");
            }
            
            statTotal -= _curTotals;

            _curTotals = new UIStatTotals(
                Rules.Min.GetValue(Part),
                Rules.Ideal.GetValue(Part),
                Rules.Provided.GetValue(Part));

            statTotal += _curTotals;
            stats[Rules.Stat] = statTotal;
        }

        #endregion Private
        #endregion Methods
    }
}
