/*
 * A toggle that is on when the part's value for one buff type lies within the rules' inclusive
 * range, with the result optionally inverted. While attached it listens to the part's buff added,
 * updated and removed events and recomputes only for its own buff type. ToggleChanged is raised
 * only when the state actually flips.
 */
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Logic;
using Halfling.Gui.Quick;

namespace Garvetix.Ships.Parts.Buffs
{
    internal class PartBuffToggle : PartComponent, IPartComponentToggle
    {
        private bool p_isToggleOn;

        public event EventHandler<EventArgs> ToggleChanged;

        public PartBuffToggleRules Rules { get; }
        public bool IsToggleOn
        {
            get => p_isToggleOn;
            private set
            {
                if (value != p_isToggleOn)
                {
                    p_isToggleOn = value;
                    ToggleChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// There is no pending state, so the anticipated value is the current one.
        /// </summary>
        bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;

        public PartBuffToggle(PartBuffToggleRules rules) : base(rules)
        {
            Rules = rules;
        }

        public override void DoExpandedDebugGui(QuickGui gui)
        {
            // A null buff table is shown as not buffed.
            if (Part.Buffs != null && Part.Buffs.TryGetValue(Rules.BuffType, out float buff))
            {
                gui.Label($"<white>Buff Value:</white> {buff:0.0#} ({Rules.BuffType.BuffID})");
            }
            else
            {
                gui.Label($"<white>Buff Value:</white> NOT BUFFED ({Rules.BuffType.BuffID})");
            }
        }
        protected override void OnAddedToPart(Part part)
        {
            part.BuffAdded += OnBuffsUpdated;
            part.BuffUpdated += OnBuffsUpdated;
            part.BuffRemoved += OnBuffsUpdated;
            // Rules.BuffType is passed as the buff type to set the starting state, so the type check
            // below passes.
            OnBuffsUpdated(Rules.BuffType, 0);
        }
        protected override void OnRemovedFromPart(Part part)
        {
            part.BuffAdded -= OnBuffsUpdated;
            part.BuffUpdated -= OnBuffsUpdated;
            part.BuffRemoved -= OnBuffsUpdated;
        }

        private void OnBuffsUpdated(BuffType buffType, float v)
        {
            if (buffType == Rules.BuffType)
            {
                bool buffInRange;
                // A missing entry counts as out of range, so without Invert the toggle is off when
                // the part lacks this buff.
                if (Part.Buffs != null && Part.Buffs.TryGetValue(Rules.BuffType, out float buffValue))
                {
                    buffInRange = buffValue >= Rules.MinBuffValue && buffValue <= Rules.MaxBuffValue;
                }
                else
                {
                    buffInRange = false;
                }
                // In range and not inverted gives on, and so does out of range and inverted. For
                // example, range 1..3, value 5 and Invert true give false != true, which is on.
                IsToggleOn = buffInRange != Rules.Invert;
            }
        }
    }
}
