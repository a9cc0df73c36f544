/*
 * Makes a chainable part component operational only while its part is active and, when the rules
 * name a toggle component, that toggle reads on (or off when InvertOperationalToggle is set).
 * Attaching resolves the toggle and subscribes to it and to the part's activation events;
 * detaching undoes this and forces the state off. Subclasses react through OnOperational and
 * OnNonOperational, and add their own setup through OnAddedToPart3 and OnRemovedFromPart3.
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
    abstract class OperationalChainablePartComponentRules : ChainablePartComponentRules {
        [Serialize(Optional = true)] [PortableHash]
        public ID<PartComponentRules>? OperationalToggle;
        [Serialize(Optional = true)] [PortableHash]
        public bool InvertOperationalToggle;
    }

    [ReflectiveSerialization(Explicit = true)]
    abstract class OperationalChainablePartComponent
        : ChainablePartComponent
    {
        IPartComponentToggle _operationalToggle;

        public new OperationalChainablePartComponentRules Rules {get;}
        
        public bool IsOperational
        {
            get { return p_isOperational; }
            // The hooks fire only on a real change, so repeatedly setting the same value calls
            // nothing.
            private set
            {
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

        protected OperationalChainablePartComponent(OperationalChainablePartComponentRules rules)
            : base(rules)
        {
            Rules = rules;
        }

        public override void DoExpandedDebugGui(QuickGui gui)
        {
            base.DoExpandedDebugGui(gui);

            PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_operationalToggle, "OperationalToggle");
        }

        protected sealed override void OnAddedToPart2(Part part)
        {
            if (Rules.OperationalToggle != null)
            {
                _operationalToggle                      = part.GetComponent<IPartComponentToggle>(Rules.OperationalToggle.Value);
                _operationalToggle.ToggleChanged += OnOperationalToggleChanged;
            }

            part.Activated   += OnPartActivated;
            part.Deactivated += OnPartDeactivated;

            // The subclass hook runs before the first OnOperational call, so its setup is already
            // in place when that fires.
            OnAddedToPart3(part);

            if (part.IsActive)
            {
                // The test is whether the toggle state differs from the invert flag, e.g. invert
                // set and toggle off gives false != true, so the component turns operational.
                if (_operationalToggle == null || _operationalToggle.IsToggleOn != Rules.InvertOperationalToggle)
                    IsOperational = true;
            }
        }

        protected virtual void OnAddedToPart3(Part part) {}

        protected sealed override void OnRemovedFromPart2(Part part)
        {
            if (_operationalToggle != null)
            {
                _operationalToggle.ToggleChanged -= OnOperationalToggleChanged;
                _operationalToggle = null;
            }

            part.Activated   -= OnPartActivated;
            part.Deactivated -= OnPartDeactivated;

            // Forced off before the subclass removal hook, so OnNonOperational, if it is due, runs
            // before OnRemovedFromPart3.
            IsOperational = false;

            OnRemovedFromPart3(part);
        }

        protected virtual void OnRemovedFromPart3(Part part) {}

        void OnOperationalToggleChanged(object sender, EventArgs e)
        {
            // Toggle changes are ignored while the part is inactive; activation reads the toggle
            // again at that point.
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
            // Deactivation turns the component off whatever the toggle says.
            IsOperational = false;
        }

        bool p_isOperational;

        protected virtual void OnOperational() {}

        protected virtual void OnNonOperational() {}
        
    }
}
