/*
 * Maps an input value component's value from one range to another and exposes the result as its
 * own value. Each input ValueChanged recomputes it: the input becomes a fraction of InputRange,
 * optionally clamped, and is then placed into OutputRange, optionally clamped. Both ranges are
 * buffable values, resolved against the part on every recompute.
 */
using System;
using Halfling;
using Halfling.Gui.Quick;

namespace Garvetix.Ships.Parts.Logic;

internal class PartValueLerp : PartComponent, IPartComponentValue {
    IPartComponentValue _input;
    float p_value;

    public event EventHandler<EventArgs> ValueChanged;

    public PartValueLerpRules Rules { get; }

    public float Value {
        get => p_value;
        private set {
            // Equals is used rather than != so a stored NaN compares equal and does not fire
            // again.
            if (!value.Equals( p_value )) {
                p_value = value;
                ValueChanged?.Invoke( this, EventArgs.Empty );
            }
        }
    }

    public PartValueLerp( PartValueLerpRules rules ) : base( rules ) { Rules = rules; }

    public override void DoExpandedDebugGui( QuickGui gui ) {
        PartDebugger.DoExpandableComponentGui( gui, _input, nameof( Rules.InputValue ) );
    }

    protected sealed override void OnAddedToPart(Part part) {
        _input = part.GetComponent<IPartComponentValue>( Rules.InputValue );
        _input.ValueChanged += OnInputValueChanged;
        // Computes an initial value right away instead of waiting for the first input change.
        OnInputValueChanged( null, null );
    }

    protected sealed override void OnRemovedFromPart(Part part) {
        _input.ValueChanged -= OnInputValueChanged;
        _input = null;
    }

    void OnInputValueChanged( object sender, EventArgs e ) {
        var inputValue = _input.Value;
        var minInput = Rules.InputRange.Min.GetValue( Part );
        var maxInput = Rules.InputRange.Max.GetValue( Part );
        var lerpAmt = Rules.ClampInput
            ? Mathx.InverseLerp( minInput, maxInput, inputValue )
            : Mathx.UnclampedInverseLerp( minInput, maxInput, inputValue );
        var minOutput = Rules.OutputRange.Min.GetValue( Part );
        var maxOutput = Rules.OutputRange.Max.GetValue( Part );
        // Example: input 5 with InputRange 0..10 gives 0.5, and OutputRange 100..200 then gives
        // 150.
        Value = Rules.ClampOutput
            ? Mathx.Lerp( minOutput, maxOutput, lerpAmt )
            : Mathx.UnclampedLerp( minOutput, maxOutput, lerpAmt );
    }
}
