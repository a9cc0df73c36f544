/*
 * Adds ammo to an ammo storage on the same part whenever a trigger on that part fires. Both are
 * found by the IDs in the rules when this component joins a part, and the trigger subscription is
 * dropped on removal.
 */
using Garvetix.Ships.Parts.Logic;

namespace Garvetix.Ships.Parts.Ammo
{
    internal class AmmoChange : PartComponent
    {
        private IAmmoStorage _ammoStorage;
        private IPartComponentTrigger _trigger;

        public AmmoChangeRules Rules { get; }

        public AmmoChange(AmmoChangeRules rules) : base(rules)
        {
            Rules = rules;
        }

        protected sealed override void OnAddedToPart(Part part)
        {
            _ammoStorage = part.GetComponent<IAmmoStorage>(Rules.AmmoStorage);
            _trigger = part.GetComponent<IPartComponentTrigger>(Rules.Trigger);
            _trigger.Triggered += OnTriggered;
        }
        protected sealed override void OnRemovedFromPart(Part part)
        {
            _ammoStorage = null;
            _trigger.Triggered -= OnTriggered;
            _trigger = null;
        }

        private void OnTriggered(object sender, EventArgs e)
        {
            // The amount is evaluated for the part each time the trigger fires, not stored once.
            _ammoStorage.AddAmmo(Rules.Amount.GetValue(Part));
        }
    }
}
