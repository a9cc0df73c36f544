/*
 * A part trigger that fires only when Trigger is called from outside, with no condition or state
 * of its own. Its rules carry a TriggerID.
 */
using Garvetix.Ships.Parts.Graphics;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts;

internal class PartUITrigger : PartComponent, IPartComponentTrigger {
    public PartUITriggerRules Rules { get; }
    public event EventHandler<EventArgs> Triggered;

    public PartUITrigger(Part part, PartUITriggerRules rules) : base(part, rules) {
        Rules = rules;
    }

    public void Trigger() {
        Triggered?.Invoke(this, EventArgs.Empty);
    }
}
