/*
 * Plays one-shot effects when the part it belongs to is destroyed. Adding the component to a part
 * resolves up to two optional value components and subscribes to the part's Destroying event, and
 * removal clears both and unsubscribes. On destruction, an operational component runs hit effects,
 * unless the part suppresses death hit effects, and then media effects, each scaled by a buffed
 * factor times its optional value.
 */
using Garvetix.Ships.Parts.Logic;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Effects;

[PartComponent(typeof(PartDeathEffectsRules))]
internal class PartDeathEffects : OperationalChainablePartComponent
{
	public new PartDeathEffectsRules	Rules { get; }

	public PartDeathEffects(PartDeathEffectsRules rules) : base(rules)
	{
		Rules = rules;
	}

	public override void DoExpandedDebugGui(Halfling.Gui.Quick.QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		PartDebugger.DoExpandableComponentGui(gui, _factorMediaEffectsWith, "FactorMediaEffectsWith");
		PartDebugger.DoExpandableComponentGui(gui, _factorHitEffectsWith, "FactorHitEffectsWith");
	}

	protected override void OnAddedToPart3(Part part)
	{
		if (Rules.FactorMediaEffectsWith != null)
		{
			_factorMediaEffectsWith = part.GetComponent<IPartComponentValue>(Rules.FactorMediaEffectsWith.Value);
		}

		if (Rules.FactorHitEffectsWith != null)
		{
			_factorHitEffectsWith = part.GetComponent<IPartComponentValue>(Rules.FactorHitEffectsWith.Value);
		}

		part.Destroying += OnDestroying;
	}

	protected override void OnRemovedFromPart3(Part part)
	{
		_factorMediaEffectsWith = null;
		_factorHitEffectsWith = null;
		// Matches the subscription made on addition, so a removed component no longer reacts to
		// the part's destruction.
		part.Destroying -= OnDestroying;
	}

	private void OnDestroying(object? sender, EventArgs e)
	{
		// A component that is not operational at destruction plays nothing.
		if (!IsOperational)
		{
			return;
		}

		
		// This flag skips only the hit effects; the media effects below still play.
		if (!Part.SuppressDeathHitEffects)
		{
			float hitFactor = Rules.HitEffectsFactor.GetValue(Part.Buffs);
			if (_factorHitEffectsWith != null)
			{
				// For example, a buffed factor of 1.5 times a value of 2 gives 3.
				hitFactor *= _factorHitEffectsWith.Value;
			}

			DoHitEffects(Rules.HitEffects, hitFactor);
		}


		float mediaFactor = Rules.MediaEffectsFactor.GetValue(Part.Buffs);
		if (_factorMediaEffectsWith != null)
		{
			mediaFactor *= _factorMediaEffectsWith.Value;
		}

		PlayOneShotMediaEffects(Rules.MediaEffects, mediaFactor);
	}

	private IPartComponentValue? _factorMediaEffectsWith;
	private IPartComponentValue? _factorHitEffectsWith;

}

[SerialDerivedType(TypeName = "DeathEffects")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class PartDeathEffectsRules : OperationalChainablePartComponentRules
{
	[Serialize(Optional = true)]
	public BuffableFloat MediaEffectsFactor = 1;
	/// <summary>
	/// The hit-effect fields are in the portable hash, and the media-effect fields are not.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public BuffableFloat HitEffectsFactor = 1;

	[Serialize(Optional = true)]
	public MultiMediaEffectRules? MediaEffects;
	[Serialize(Optional = true), PortableHash]
	public MultiHitEffectRules? HitEffects;

	[Serialize(Optional = true)]
	public ID<PartComponentRules>? FactorMediaEffectsWith;
	[Serialize(Optional = true), PortableHash]
	public ID<PartComponentRules>? FactorHitEffectsWith;

	public override PartComponent CreateComponent()
	{
		return new PartDeathEffects(this);
	}
}
