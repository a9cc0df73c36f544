/*
 * Turns on while the part's health, as a fraction of its maximum, lies within an inclusive range,
 * and raises ToggleChanged whenever that membership changes.
 */
using Garvetix.Ships.Buffs;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "HealthToggle")]
[ReflectivePortableHashing(Explicit = true)]
class PartHealthToggleRules : PartComponentRules {

	[PortableHash]
	[Serialize] public float MinHealthFraction;

	[PortableHash]
	[Serialize] public float MaxHealthFraction;

	public override PartComponent CreateComponent() {
		return new PartHealthToggle(this);
	}
}

class PartHealthToggle : PartComponent, IPartComponentToggle {

	public event EventHandler<EventArgs> ToggleChanged;
	public new PartHealthToggleRules Rules { get; }
	
	private bool p_isToggleOn;
	public bool IsToggleOn {
		get => p_isToggleOn;
		private set {
			if (value != p_isToggleOn) {
				p_isToggleOn = value;
				ToggleChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;

	public PartHealthToggle(PartHealthToggleRules rules) : base(rules) {
		Rules = rules;
	}
	
	public override void DoExpandedDebugGui(QuickGui gui) {
		float healthFraction = (float) Part.Health / Part.Rules.MaxHealth;
		gui.Label($"<white>Health Fraction:</white> {healthFraction}");
	}

	protected override void OnAddedToPart(Part part) {
		part.HealthChanged += OnPartHealthChanged;
		// Evaluates the current health at once so that the toggle is correct before the first real
		// health change.
		OnPartHealthChanged(part, part.Health, part.Health);
	}

	protected override void OnRemovedFromPart(Part part) {
		part.HealthChanged -= OnPartHealthChanged;
	}

	private void OnPartHealthChanged(Part part, int oldHealth, int newHealth) {
		// Example: 30 of 100 health gives 0.3, which is on for a range of 0 to 0.5. The float cast
		// avoids integer division.
		float healthFraction = (float) newHealth / Part.Rules.MaxHealth;

		IsToggleOn = healthFraction >= Rules.MinHealthFraction &&
					 healthFraction <= Rules.MaxHealthFraction;
	}
}
