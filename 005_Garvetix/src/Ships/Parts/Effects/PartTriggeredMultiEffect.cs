/*
 * Plays a set of one-shot effects each time a trigger component on the same part fires. The
 * effects are optionally scaled by a factor component. Both collaborators are looked up by name in
 * the part's components during construction. The trigger name falls back to ChainedTo when Trigger
 * is unset.
 */
using Garvetix.Simulation.Effects;
using Halfling.Geometry;
using Halfling.Serialization;
using System;
using System.Collections.Generic;

#nullable enable

namespace Garvetix.Ships.Parts.Effects;

internal class PartTriggeredMultiEffect : ChainablePartComponent
{
    public PartTriggeredMultiEffectRules Rules { get; }
    private readonly IPartComponentFactor? _factorWith;

    public PartTriggeredMultiEffect(Part part, PartTriggeredMultiEffectRules rules)
        : base(part, rules)
    {
        Rules = rules;

        var triggerName = rules.Trigger ?? rules.ChainedTo;
        // The cast throws if the named component does not implement IPartComponentTrigger.
        var trigger = (IPartComponentTrigger)part.Components[triggerName];
        trigger.Triggered += OnTriggered;

        if (!string.IsNullOrEmpty(rules.FactorEffectsWith))
        {
            _factorWith = (IPartComponentFactor)part.Components[rules.FactorEffectsWith];
        }
    }

    private void OnTriggered(object? sender, EventArgs e)
    {
        // The factor is read on every firing, so it tracks the component's current value; without
        // one the effects play at 1.
        float factor = _factorWith?.Factor ?? 1f;
        PlayOneShotEffects(Rules.Effects, factor, Rules.Anchored, default(Vector2D), default(Angle));
    }
}

[SerializeContent(Explicit = true), SerialDerivedType(TypeName = "TriggeredMultiEffect")]
internal class PartTriggeredMultiEffectRules : ChainablePartComponentRules
{
    [Serialize]
    public MultiEffectRules Effects;
    [Serialize(Optional = true)]
    public string? FactorEffectsWith;
    [Serialize(Optional = true)]
    public string? Trigger;
    [Serialize(Optional = true)]
    public bool Anchored;

    public override IEnumerable<Type> ComponentTypes
    {
        get
        {
            yield return typeof(PartTriggeredMultiEffect);
        }
    }

    public override PartComponent CreateComponent(Part part) => new PartTriggeredMultiEffect(part, this);
}
