/*
 * Holds a saved on/off state driven by trigger components on the same part. When the on and off
 * triggers are one component, each trigger flips the state; otherwise the on trigger sets it and
 * the off trigger clears it, and either may be absent. ToggleChanged fires only on real changes,
 * the state starts from StartsOn when the component is added, and losing operational status forces
 * it off.
 */
using System;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

internal class PartTriggeredToggle : OperationalPartComponent, IPartComponentToggle {
    IPartComponentTrigger _onTrigger;
    IPartComponentTrigger _offTrigger;
    bool p_isToggleOn;

    public event EventHandler<EventArgs> ToggleChanged;

    public PartTriggeredToggleRules Rules { get; }

    /// <summary>
    /// Serialized so the state is kept with save data, matching HasSaveState.
    /// </summary>
    [Serialize(Optional=true)]
    public bool IsToggleOn {
        get => p_isToggleOn;
        private set {
            if (value != p_isToggleOn) {
                p_isToggleOn = value;
                ToggleChanged?.Invoke( this, EventArgs.Empty );
            }
        }
    }

    /// <summary>
    /// There is no pending state, so the anticipated value is the current one.
    /// </summary>
    bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;

    public override bool HasSaveState => true;

    public PartTriggeredToggle( PartTriggeredToggleRules rules ) : base( rules ) {
        Rules = rules;
    }

    protected sealed override void OnAddedToPart2( Part part ) {
        var rules = Rules;

        if (rules.OnTrigger.HasValue) _onTrigger = part.GetComponent<IPartComponentTrigger>( rules.OnTrigger.Value );
        if (rules.OffTrigger.HasValue) _offTrigger = part.GetComponent<IPartComponentTrigger>( rules.OffTrigger.Value );

        // One shared component gets a single flip handler; subscribing both handlers would set on
        // and then off for every event.
        if (_onTrigger != null && _onTrigger == _offTrigger) {
            _onTrigger.Triggered += OnToggleFlipped;
        }
        else {
            if (_onTrigger != null) _onTrigger.Triggered += OnToggledOn;
            if (_offTrigger != null) _offTrigger.Triggered += OnToggledOff;
        }

        var startsOn = rules.StartsOn;
        // Set after subscribing, so ToggleChanged fires only if StartsOn differs from the current
        // value.
        IsToggleOn = startsOn;
    }

    protected sealed override void OnRemovedFromPart2( Part part ) {
        if (_onTrigger != null && _onTrigger == _offTrigger) {
            _onTrigger.Triggered -= OnToggleFlipped;
        }
        else {
            if (_onTrigger != null) _onTrigger.Triggered -= OnToggledOn;
            if (_offTrigger != null) _offTrigger.Triggered -= OnToggledOff;
        }

        _onTrigger = null;
        _offTrigger = null;
    }

    protected override void OnNonOperational() {
        IsToggleOn = false;
    }

    void OnToggleFlipped( object sender, EventArgs e ) => IsToggleOn = !IsToggleOn;
    void OnToggledOn( object sender, EventArgs e ) => IsToggleOn = true;
    void OnToggledOff( object sender, EventArgs e ) => IsToggleOn = false;
}
