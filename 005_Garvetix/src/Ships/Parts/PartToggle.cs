/*
 * A on/off switch on a part that acts as an operational prerequisite, an indicator source and a
 * toggle at once. All these roles share the ToggleChanged event, which fires only when the value
 * actually changes. The prerequisite is met when the state equals the rules'
 * StateForWholePartOperation. The indicator shows while the toggle is off.
 */
using Garvetix.Ships.Parts.Graphics;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;
using System.Runtime.CompilerServices;
using Garvetix.Ships.Parts.Logic;

namespace Garvetix.Ships.Parts;

internal class PartToggle : PartComponent, IOperationalPrerequisite, IIndicatorSource, IPartComponentToggle {
    private bool p_isToggleOn;
    event EventHandler<EventArgs> IOperationalPrerequisite.PrerequisiteMetChanged { add { ToggleChanged += value; } remove { ToggleChanged -= value; }}
    event EventHandler<EventArgs> IIndicatorSource.ShowIndicatorChanged { add { ToggleChanged += value; } remove { ToggleChanged -= value; }}
    public PartToggleRules Rules { get; }
    [Serialize] public bool IsToggleOn { get { return p_isToggleOn; } set {
        if(value != p_isToggleOn) {
            p_isToggleOn = value;
            ToggleChanged?.Invoke(this, EventArgs.Empty);
        }
    }}
    bool IOperationalPrerequisite.IsPrerequisiteMet { get { return IsToggleOn == Rules.StateForWholePartOperation; }}
    bool IOperationalPrerequisite.IsPrerequisiteAnticipated { get { return IsToggleOn == Rules.StateForWholePartOperation; }}
    bool IOperationalPrerequisite.IsRequiredForWholePartOperation { get { return Rules.RequiredForWholePartOperation; }}
    bool IIndicatorSource.ShowIndicator { get { return ! IsToggleOn; }}
    public event EventHandler<EventArgs> ToggleChanged;
    /// <summary>
    /// The toggle changes at once, so the anticipated state is the current one.
    /// </summary>
    bool IPartComponentToggle.IsToggleOnAnticipated { get { return IsToggleOn; }}
    /// <summary>
    /// The state is saved only when the rules ask for it; the IsToggleOn property carries the
    /// Serialize attribute.
    /// </summary>
    public override bool HasSaveState { get { return Rules.SerializeState; }}

    public PartToggle(Part part, PartToggleRules rules) : base(part, rules) {
        Rules = rules;
        // Goes through the property, so a true DefaultState raises ToggleChanged, though no
        // handler can be attached yet.
        IsToggleOn = rules.DefaultState;
    }
}
