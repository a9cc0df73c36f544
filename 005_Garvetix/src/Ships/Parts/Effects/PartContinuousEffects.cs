/*
 * Plays a continuous media effect on a part for as long as this component is operational. Adding
 * it to a part resolves an optional value component. Becoming operational queues non-deterministic
 * work that allocates an effect node anchored to the component and starts it, and becoming
 * non-operational queues work that ends it.
 */
using Garvetix.Simulation.MediaEffects;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Effects;

[PartComponent(typeof(PartContinuousEffectsRules))]
internal class PartContinuousEffects : OperationalChainablePartComponent
{
	public new PartContinuousEffectsRules Rules { get; }

	public PartContinuousEffects(PartContinuousEffectsRules rules) : base(rules)
	{
		Rules = rules;
	}

	public override void DoExpandedDebugGui(Halfling.Gui.Quick.QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		PartDebugger.DoExpandableComponentGui(gui, _factorIntensityWith, "FactorMediaEffectsIntensityWith");
	}

	protected override void OnAddedToPart3(Part part)
	{
		if (Rules.FactorMediaEffectsIntensityWith != null)
		{
			_factorIntensityWith = part.GetComponent<IPartComponentValue>(Rules.FactorMediaEffectsIntensityWith.Value);
		}
	}

	protected override void OnRemovedFromPart3(Part part)
	{
		_factorIntensityWith = null;
	}

	protected override void OnOperational()
	{
		Sim.EnqueueNonDeterministic(() =>
		{
			// The queued work runs later, so the component checks again that it is operational
			// before starting an effect.
			if (IsOperational)
			{
				_effectNode = MultiMediaEffectNode.Alloc(Rules.MediaEffects, Sim, WorldLocation, WorldRotation);
				_effectNode.Parameters.AddBuffs(Part.Buffs);
				// Intensity is the buffed factor times the linked value, or times 1 without one.
				// For example, a factor of 2 with a value of 0.5 gives 1.
				_effectNode.SetAnchor(this, Vector2.Zero, Angle.Zero, c =>
				{
					var effects = (PartContinuousEffects)c;
					return effects.Rules.MediaEffectsIntensityFactor.GetValue(effects.Part.Buffs) * (effects._factorIntensityWith?.Value ?? 1);
				});
				_effectNode.PlayContinuous();
			}
		});
	}

	protected override void OnNonOperational()
	{
		Sim.EnqueueNonDeterministic(() =>
		{
			// The node is null when the start step found the component non-operational.
			_effectNode?.EndContinuous();
			_effectNode = null;
		});
	}

	private MultiMediaEffectNode? _effectNode;
	/// <summary>
	/// Set only when the rules name a value component, and cleared on removal.
	/// </summary>
	private IPartComponentValue? _factorIntensityWith;
}

[SerialDerivedType(TypeName = "ContinuousEffects")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class PartContinuousEffectsRules : OperationalChainablePartComponentRules
{
	[Serialize(Optional = true)]
	public BuffableFloat MediaEffectsIntensityFactor = 1;

	[Serialize]
	public MultiMediaEffectRules MediaEffects;

	[Serialize(Optional = true)]
	public ID<PartComponentRules>? FactorMediaEffectsIntensityWith;

	public override PartComponent CreateComponent()
	{
		return new PartContinuousEffects(this);
	}
}
