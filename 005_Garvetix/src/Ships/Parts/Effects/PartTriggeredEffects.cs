/*
 * Plays one-shot media and hit effects each time a trigger component on the same part fires.
 * Adding the component to a part resolves the required trigger, subscribes to its Triggered event,
 * and resolves up to two optional value components that scale the effects. Removal unsubscribes
 * and clears all three. Unlike death effects, it does not check whether the component is
 * operational or whether hit effects are suppressed.
 */
using Garvetix.Ships.Parts.Logic;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Effects;

[PartComponent(typeof(PartTriggeredEffectsRules))]
internal class PartTriggeredEffects : ChainablePartComponent
{
	public new PartTriggeredEffectsRules Rules { get; }

	public PartTriggeredEffects(PartTriggeredEffectsRules rules) : base(rules)
	{
		Rules = rules;
	}

	public override void DoExpandedDebugGui(Halfling.Gui.Quick.QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		PartDebugger.DoExpandableComponentGui(gui, _factorMediaEffectsWith, "FactorMediaEffectsWith");
		PartDebugger.DoExpandableComponentGui(gui, _factorHitEffectsWith, "FactorHitEffectsWith");
	}

	protected override void OnAddedToPart2(Part part)
	{
		_trigger = Part.GetComponent<IPartComponentTrigger>(Rules.Trigger);
		_trigger.Triggered += OnTriggered;

		if (Rules.FactorMediaEffectsWith != null)
		{
			_factorMediaEffectsWith = part.GetComponent<IPartComponentValue>(Rules.FactorMediaEffectsWith.Value);
		}

		if (Rules.FactorHitEffectsWith != null)
		{
			_factorHitEffectsWith = part.GetComponent<IPartComponentValue>(Rules.FactorHitEffectsWith.Value);
		}
	}

	protected override void OnRemovedFromPart2(Part part)
	{
		// Assumes the addition step ran, since the trigger reference is only set there.
		_trigger!.Triggered -= OnTriggered;
		_trigger = null;

		_factorMediaEffectsWith = null;
		_factorHitEffectsWith = null;
	}

	private void OnTriggered(object? sender, EventArgs e)
	{
		// Guards against a trigger firing while no part is attached.
		if (Part == null)
		{
			return;
		}

		float mediaFactor = Rules.MediaEffectsFactor.GetValue(Part.Buffs);
		if (_factorMediaEffectsWith != null)
		{
			mediaFactor *= _factorMediaEffectsWith.Value;
		}

		// Media effects play first, then hit effects. Each factor is the buffed base times the
		// linked value, so 1 times 0.5 gives 0.5.
		PlayOneShotMediaEffects(Rules.MediaEffects, mediaFactor, Rules.AnchorMediaEffects);

		float hitFactor = Rules.HitEffectsFactor.GetValue(Part.Buffs);
		if (_factorHitEffectsWith != null)
		{
			hitFactor *= _factorHitEffectsWith.Value;
		}

		DoHitEffects(Rules.HitEffects, hitFactor);
	}

	private IPartComponentTrigger? _trigger;
	private IPartComponentValue? _factorMediaEffectsWith;
	private IPartComponentValue? _factorHitEffectsWith;
}

[SerialDerivedType(TypeName = "TriggeredEffects")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class PartTriggeredEffectsRules : ChainablePartComponentRules
{
	[Serialize(Optional = true)]
	public BuffableFloat MediaEffectsFactor = 1;
	/// <summary>
	/// As in death effects, only the hit-effect fields are in the portable hash.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public BuffableFloat HitEffectsFactor = 1;

	[Serialize, PortableHash]
	public ID<PartComponentRules> Trigger;

	[Serialize(Optional = true)]
	public MultiMediaEffectRules? MediaEffects;
	[Serialize(Optional = true), PortableHash]
	public MultiHitEffectRules? HitEffects;

	[Serialize(Optional = true)]
	public ID<PartComponentRules>? FactorMediaEffectsWith;
	[Serialize(Optional = true), PortableHash]
	public ID<PartComponentRules>? FactorHitEffectsWith;

	/// <summary>
	/// Passed unchanged as the third argument of PlayOneShotMediaEffects.
	/// </summary>
	[Serialize(Optional = true)]
	public bool AnchorMediaEffects;

	public override PartComponent CreateComponent()
	{
		return new PartTriggeredEffects(this);
	}
}
