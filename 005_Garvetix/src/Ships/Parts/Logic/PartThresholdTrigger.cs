/*
 * Fires Triggered when another component's float enters a range. It finds the value source by ID
 * when added to a part, follows its changes, and evaluates once at once. The met flag is true
 * inside the inclusive MinAmount–MaxAmount range, inverted by Invert. Triggered is raised only on
 * the change from not met to met, and leaving the range raises nothing.
 */
using System;
using Halfling.Gui.Quick;

namespace Garvetix.Ships.Parts.Logic;

internal class PartThresholdTrigger : PartComponent, IPartComponentTrigger
{
	private IPartComponentValue _amountFrom;

	private bool p_isThresholdMet;

	public PartThresholdTriggerRules Rules { get; }

	public bool IsThresholdMet
	{
		get
		{
			return p_isThresholdMet;
		}
		private set
		{
			if (value != p_isThresholdMet)
			{
				p_isThresholdMet = value;
				if (value)
				{
					this.Triggered?.Invoke(this, EventArgs.Empty);
				}
			}
		}
	}

	public event EventHandler<EventArgs> Triggered;

	public PartThresholdTrigger(PartThresholdTriggerRules rules)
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
		// Because the met flag starts false, a value already in range raises Triggered during this
		// call.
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
		IsThresholdMet = (value >= Rules.MinAmount && value <= Rules.MaxAmount) != Rules.Invert;
	}
}
