/*
 * Turns another component's float into an on/off state. When added to a part, it looks up the
 * value source by the ID in its rules, subscribes to its changes, and evaluates once at once so
 * the state is right before any change arrives. The toggle is on while the value lies in the
 * inclusive range from MinAmount to MaxAmount, with Invert flipping the result; ToggleChanged
 * fires only on a real change.
 */
using System;
using Halfling.Gui.Quick;

namespace Garvetix.Ships.Parts.Logic;

internal class PartThresholdToggle : PartComponent, IPartComponentToggle
{
	private IPartComponentValue _amountFrom;

	private bool p_isToggleOn;

	public PartThresholdToggleRules Rules { get; }

	public bool IsToggleOn
	{
		get
		{
			return p_isToggleOn;
		}
		set
		{
			if (value != p_isToggleOn)
			{
				p_isToggleOn = value;
				this.ToggleChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;

	public event EventHandler<EventArgs> ToggleChanged;

	public PartThresholdToggle(PartThresholdToggleRules rules)
		: base(rules)
	{
		Rules = rules;
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_amountFrom, "AmountFrom");
	}

	protected override void OnAddedToPart(Part part)
	{
		_amountFrom = part.GetComponent<IPartComponentValue>(Rules.AmountFrom);
		_amountFrom.ValueChanged += OnAmountChanged;
		OnAmountChanged(null, null);
	}

	protected override void OnRemovedFromPart(Part part)
	{
		_amountFrom.ValueChanged -= OnAmountChanged;
		_amountFrom = null;
	}

	private void OnAmountChanged(object sender, EventArgs e)
	{
		float value = _amountFrom.Value;
		// Example: MinAmount 0.5, default MaxAmount, Invert false: 0.7 gives on and 0.3 gives off;
		// with Invert set, both flip.
		IsToggleOn = (value >= Rules.MinAmount && value <= Rules.MaxAmount) != Rules.Invert;
	}
}
