/*
 * Gives a plain part component an operational state: on only while the part is active and any
 * configured toggle, possibly inverted, reads on. It seals OnAddedToPart and OnRemovedFromPart to
 * manage the toggle and activation subscriptions, and hands subclasses OnAddedToPart2 and
 * OnRemovedFromPart2 instead. OnOperational and OnNonOperational report each change of state.
 */
using System;
using System.Runtime.CompilerServices;
using Garvetix.Ships.Parts.Logic;
using Halfling.Geometry;
using Garvetix.Data;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    abstract class OperationalPartComponentRules : PartComponentRules {
        [Serialize(Optional = true)] [PortableHash]
        public ID<PartComponentRules>? OperationalToggle;
        [Serialize(Optional = true)] [PortableHash]
        public bool InvertOperationalToggle;
    }

    [ReflectiveSerialization(Explicit = true)]
    abstract class OperationalPartComponent
        : PartComponent
    {
        /// <summary>
        /// Set only when the rules name a toggle; while null, the toggle condition is treated as
        /// met.
        /// </summary>
        IPartComponentToggle _operationalToggle;

        public new OperationalPartComponentRules Rules {get;}
        
        public bool IsOperational
        {
            get { return p_isOperational; }
            private set
            {
                // This change guard makes OnOperational and OnNonOperational alternate, never
                // firing twice in a row.
                if (value != p_isOperational)
                {
                    p_isOperational = value;
                    if (value)
                        OnOperational();
                    else
                        OnNonOperational();
                }
            }
        }

        protected OperationalPartComponent(OperationalPartComponentRules rules)
            : base(rules)
        {
            Rules = rules;
        }

        public override void DoExpandedDebugGui(QuickGui gui)
        {
            PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_operationalToggle, "OperationalToggle");
        }

        protected sealed override void OnAddedToPart(Part part)
        {
            if (Rules.OperationalToggle != null)
            {
                _operationalToggle                      = part.GetComponent<IPartComponentToggle>(Rules.OperationalToggle.Value);
                _operationalToggle.ToggleChanged += OnOperationalToggleChanged;
            }

            part.Activated   += OnPartActivated;
            part.Deactivated += OnPartDeactivated;

            // Subclass setup runs first, and only afterwards may IsOperational turn on and call
            // OnOperational.
            OnAddedToPart2(part);

            if (part.IsActive)
            {
                // E.g. with no invert flag, a toggle reading on gives true != false, so the
                // component becomes operational; with the flag set, the toggle must be off
                // instead.
                if (_operationalToggle == null || _operationalToggle.IsToggleOn != Rules.InvertOperationalToggle)
                    IsOperational = true;
            }
        }

        protected virtual void OnAddedToPart2(Part part) {}

        protected sealed override void OnRemovedFromPart(Part part)
        {
            if (_operationalToggle != null)
            {
                _operationalToggle.ToggleChanged -= OnOperationalToggleChanged;
                // Unsubscribing and clearing the field stops a later toggle change from reaching a
                // detached component.
                _operationalToggle = null;
            }

            part.Activated   -= OnPartActivated;
            part.Deactivated -= OnPartDeactivated;

            // Forced off before OnRemovedFromPart2, so any OnNonOperational call comes before the
            // subclass removal hook.
            IsOperational = false;

            OnRemovedFromPart2(part);
        }

        protected virtual void OnRemovedFromPart2(Part part) {}

        void OnOperationalToggleChanged(object sender, EventArgs e)
        {
            // Only an active part follows the toggle; while the part is inactive the change is
            // dropped, and OnPartActivated reads the toggle afresh.
            if (Part != null && Part.IsActive)
                IsOperational = _operationalToggle.IsToggleOn != Rules.InvertOperationalToggle;
        }

        void OnPartActivated(object sender, EventArgs e)
        {
            if (_operationalToggle == null || _operationalToggle.IsToggleOn != Rules.InvertOperationalToggle)
                IsOperational = true;
        }

        void OnPartDeactivated(object sender, EventArgs e)
        {
            IsOperational = false;
        }

        bool p_isOperational;

        protected virtual void OnOperational() {}

        protected virtual void OnNonOperational() {}
        
    }
}
