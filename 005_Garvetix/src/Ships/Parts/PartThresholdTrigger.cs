/*
 * Raises Triggered when a factor read from another component of the same part enters the
 * configured inclusive range. The constructor finds that factor by the rules' AmountFrom name,
 * subscribes to its changes and evaluates once, so IsThresholdMet starts correct. No handler can
 * be attached yet during that first evaluation, so it notifies nobody.
 */
using Garvetix.Ships.Damaging;
using Garvetix.Ships.Parts.Graphics;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts;

internal class PartThresholdTrigger : PartComponent, IPartComponentTrigger {
    private readonly IPartComponentFactor _amountFrom;
    public PartThresholdTriggerRules Rules { get; }
    private bool p_isThresholdMet;
    /// <summary>
    /// Fires only on a false-to-true change; staying inside or leaving the range raises nothing.
    /// </summary>
    public bool IsThresholdMet { get { return p_isThresholdMet; } private set {
        if(value != p_isThresholdMet) {
            p_isThresholdMet = value;
            if(value) {
                Triggered?.Invoke(this, EventArgs.Empty);
            }
        }
    }}
    public event EventHandler<EventArgs> Triggered;

    public PartThresholdTrigger(Part part, PartThresholdTriggerRules rules) : base(part, rules) {
        Rules = rules;
        _amountFrom = part.GetComponent<IPartComponentFactor>(rules.AmountFrom);
        _amountFrom.FactorChanged += OnAmountChanged;
        OnAmountChanged(null, null);
    }
    private void OnAmountChanged(object sender, EventArgs e) {
        float amount = _amountFrom.Factor;
        // With MinAmount 0.5 and the default MaxAmount, a factor of 0.5 meets the threshold and
        // 0.49 does not.
        IsThresholdMet = amount >= Rules.MinAmount && amount <= Rules.MaxAmount;
    }
}
