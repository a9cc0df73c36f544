/*
 * Turns changes of a toggle component on the same part into Triggered events, with the rules
 * choosing whether on, off or both transitions fire. Nothing fires while this component is not
 * operational, and the toggle is resolved and subscribed when the component is added to its part.
 */
using System;
using Halfling.Gui.Quick;

namespace Garvetix.Ships.Parts.Logic;

internal class PartToggleTrigger : OperationalPartComponent, IPartComponentTrigger {
    IPartComponentToggle _toggle;

    public event EventHandler<EventArgs> Triggered;

    public PartToggleTriggerRules Rules { get; }

    public PartToggleTrigger( PartToggleTriggerRules rules ) : base( rules ) { Rules = rules; }

    public override void DoExpandedDebugGui( QuickGui gui ) {
        base.DoExpandedDebugGui( gui );

        PartDebugger.DoExpandableComponentGui( gui, _toggle, nameof( Rules.Toggle ) );
    }

    protected sealed override void OnAddedToPart2( Part part ) {
        _toggle = part.GetComponent<IPartComponentToggle>( Rules.Toggle );
        _toggle.ToggleChanged += OnToggleChanged;
    }

    protected sealed override void OnRemovedFromPart2( Part part ) {
        _toggle.ToggleChanged -= OnToggleChanged;
        _toggle = null;
    }

    void OnToggleChanged( object sender, EventArgs e ) {
        // Changes seen while non-operational are dropped, not queued.
        if (!IsOperational) return;

        if (_toggle.IsToggleOn) {
            if (Rules.TriggerWhenOn) Triggered?.Invoke( this, EventArgs.Empty );
        }
        else {
            if (Rules.TriggerWhenOff) Triggered?.Invoke( this, EventArgs.Empty );
        }
    }
}
