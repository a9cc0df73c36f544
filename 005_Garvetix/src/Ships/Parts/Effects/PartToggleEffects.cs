/*
 * Plays one-shot media effects when a toggle component on the same part changes state: the on
 * effects when it turns on and the off effects when it turns off, each at factor 1.
 */
using Garvetix.Ships.Parts.Logic;
using Garvetix.Data;
using Garvetix.Simulation.MediaEffects;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Effects;

[PartComponent(typeof(PartToggleEffectsRules))]
internal class PartToggleEffects : ChainablePartComponent
{
	public new PartToggleEffectsRules	Rules { get; }

	public PartToggleEffects(PartToggleEffectsRules rules) : base(rules)
	{
		Rules = rules;
	}

	public override void DoExpandedDebugGui(Halfling.Gui.Quick.QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		PartDebugger.DoExpandableComponentGui(gui, _toggle, "Toggle");
	}

	protected override void OnAddedToPart2(Part part)
	{
		// Toggle is a required ID, so the toggle is always looked up and subscribed here, and
		// removal unsubscribes.
		_toggle = part.GetComponent<IPartComponentToggle>(Rules.Toggle);
		_toggle.ToggleChanged += OnToggleChanged;
	}

	protected override void OnRemovedFromPart2(Part part)
	{
		_toggle.ToggleChanged -= OnToggleChanged;
		_toggle = null;
	}

	private void OnToggleChanged(object? sender, EventArgs e)
	{
		// Changes are ignored while the part is missing, inactive, or at zero or lower health.
		if (Part != null && Part.IsActive && Part.Health > 0)
		{
			if (_toggle!.IsToggleOn)
			{
				PlayOneShotMediaEffects(Rules.ToggledOnMediaEffects, 1, Rules.AnchorMediaEffects);
			}
			else
			{
				PlayOneShotMediaEffects(Rules.ToggledOffMediaEffects, 1, Rules.AnchorMediaEffects);
			}
		}
	}

	private IPartComponentToggle? _toggle;
}

[SerialDerivedType(TypeName = "ToggleEffects")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class PartToggleEffectsRules : ChainablePartComponentRules
{
	/// <summary>
	/// Must name a component implementing IPartComponentToggle.
	/// </summary>
	[Serialize]
	public ID<PartComponentRules> Toggle;

	[Serialize(Optional = true)]
	public MultiMediaEffectRules? ToggledOnMediaEffects;
	[Serialize(Optional = true)]
	public MultiMediaEffectRules? ToggledOffMediaEffects;

	/// <summary>
	/// Passed unchanged to PlayOneShotMediaEffects for both the on and off effects.
	/// </summary>
	[Serialize(Optional = true)]
	public bool AnchorMediaEffects;

	public override PartComponent CreateComponent()
	{
		return new PartToggleEffects(this);
	}
}
