/*
 * Live component that registers its part as a buff source with the ship's buff manager for the
 * rules' buff type while the part is operational, and unregisters it when it stops. Through the
 * explicit interface members the manager asks which receivers to buff and by how much, and these
 * delegate to the rules' area and factor logic. When the provider's own amount is buffable,
 * changes to its part's buffs of that amount's type raise BuffValueChanged. A flag stops that
 * event from being raised again while its handlers run.
 */
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.Pooling;

namespace Garvetix.Ships.Parts.Buffs
{
    internal class PartBuffProvider : OperationalPartComponent, IBuffProvider<PartBuffProvider, Part>
    {
        /// <summary>
        /// True only while BuffValueChanged is being raised, so buff changes made by its handlers
        /// do not raise it again.
        /// </summary>
        private bool _isUpdatingBuffValue;

        public event EventHandler<EventArgs> BuffValueChanged;
        public event Action<Part> BuffReceiverAdded;
        public event Action<Part> BuffReceiverRemoved;

        public BasePartBuffProviderRules Rules { get; }

        IntRect IBuffProvider<PartBuffProvider, Part>.ApproximateArea =>
            Rules.GetApproximateArea(Part);
        PartInfo IBuffProvider<PartBuffProvider, Part>.PartInfo => Part;

        public PartBuffProvider(BasePartBuffProviderRules rules) : base(rules)
        {
            Rules = rules;
        }

        public void GetBuffReceivers(IList<(Part receiver, float buffValue)> receivers)
        {
            // A non-operational provider is not registered, so it reports no receivers and leaves
            // the list untouched.
            if (IsOperational)
            {
                Ship.Parts.GetBuffManager(Rules.BuffType).GetBuffReceivers(this, receivers);
            }
        }
        /// <summary>
        /// The amount evaluated for the providing part, times the rules' factor for this receiver:
        /// amount 2 and factor 0.5 give 1.
        /// </summary>
        public float GetProvidedValueFor(Part receiver) =>
            ((IBuffProvider<PartBuffProvider, Part>)this).GetBuffValue(receiver);

        public override void DoExpandedDebugGui(QuickGui gui)
        {
            base.DoExpandedDebugGui(gui);

            // The temporary list is taken from a pool and released when the using block ends.
            using (var receivers = TempList<(Part receiver, float buffValue)>.Alloc())
            {
                GetBuffReceivers(receivers);

                gui.Label($"Buffed parts ({receivers.Count}):");
                foreach (var (receiver, buffValue) in receivers)
                {
                    gui.Label($"  <white>{receiver}:</white> {GetProvidedValueFor(receiver):0.0#}");
                }
            }
        }

        bool IBuffProvider<PartBuffProvider, Part>.ShouldBuff(PartInfo receiver) =>
            Rules.ShouldBuff(Part, receiver);
        float IBuffProvider<PartBuffProvider, Part>.GetBuffValue(PartInfo receiver) =>
            Rules.BuffAmount.GetValue(Part) * Rules.GetBuffValueFactor(Part, receiver);

        void IBuffProvider<PartBuffProvider, Part>.OnBuffReceiverAdded(Part receiver)
        {
            BuffReceiverAdded?.Invoke(receiver);
        }

        void IBuffProvider<PartBuffProvider, Part>.OnBuffReceiverRemoved(Part receiver)
        {
            BuffReceiverRemoved?.Invoke(receiver);
        }

        protected sealed override void OnOperational()
        {
            Ship.Parts.GetBuffManager(Rules.BuffType).AddBuffProvider(this);
            // The handlers are attached only when the amount is buffable. OnNonOperational checks
            // the same flag, so attach and detach stay paired.
            if (Rules.BuffAmount.IsBuffable)
            {
                Part.BuffAdded += OnPartBuffsChanged;
                Part.BuffUpdated += OnPartBuffsChanged;
                Part.BuffRemoved += OnPartBuffsChanged;
            }
        }

        protected sealed override void OnNonOperational()
        {
            if (Rules.BuffAmount.IsBuffable)
            {
                Part.BuffAdded -= OnPartBuffsChanged;
                Part.BuffUpdated -= OnPartBuffsChanged;
                Part.BuffRemoved -= OnPartBuffsChanged;
            }
            // Handlers are detached first, then the provider is unregistered, the reverse of
            // OnOperational.
            Ship.Parts.GetBuffManager(Rules.BuffType).RemoveBuffProvider(this);
        }

        private void OnPartBuffsChanged(BuffType buffType, float buffValue)
        {
            // Only buffs of the type that scales BuffAmount can change the provided value; others
            // are ignored.
            if (IsOperational && buffType == Rules.BuffAmount.BuffType && !_isUpdatingBuffValue)
            {
                _isUpdatingBuffValue = true;
                BuffValueChanged?.Invoke(this, EventArgs.Empty);
                _isUpdatingBuffValue = false;
            }
        }
    }
}
