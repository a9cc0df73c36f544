/*
 * Reports an on/off state fixed at construction from its rules; the anticipated state equals the
 * current one, and ToggleChanged handlers are dropped.
 */
using System;

namespace Garvetix.Ships.Parts.Logic;

internal class PartStaticToggle : PartComponent, IPartComponentToggle
{
	event EventHandler<EventArgs> IPartComponentToggle.ToggleChanged
	{
		add
		{
		}
		remove
		{
		}
	}

	public bool IsToggleOn { get; }

	bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;

	public PartStaticToggle(PartStaticToggleRules rules)
		: base(rules)
	{
		IsToggleOn = rules.ToggleOn;
	}
}
