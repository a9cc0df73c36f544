/*
 * Steps its Mode on each click through CycleMode and restyles its four state nine-slices to match.
 * Mode 0 takes the switch button's plain nine-slices, and every other Mode takes the selected
 * variants. The constructor calls OnModeChanged once, so the initial Mode is styled before any
 * click.
 */
using System;
using Garvetix.Gui;
using Halfling.Gui;

namespace Garvetix.Game.Gui.Build;

class PartSwitchedBuildToggleButton : BasePartBuildToggleButton
{
	public PartSwitchedBuildToggleButton(PartToggleGuiRules rules)
		: base(rules, WidgetRules.Instance.ImageButton)
	{
		Clicked += OnClicked;
		// This applies the style for the starting Mode, since no mode change has fired yet.
		OnModeChanged();
	}
	
	private void OnClicked(object? sender, EventArgs e)
	{
		CycleMode();
	}

	/// <summary>
	/// Runs on each mode change and swaps the nine-slice styles. Each slice's SelfActive survives
	/// the copy.
	/// </summary>
	protected override void OnModeChanged()
	{
		// Image Button changes these NineSlices in its StateButton, so we
		// store and restore that info here.
		bool normalSelfActive = StateNormalNineSlice.SelfActive;
		bool highlightedSelfActive = StateHighlightedNineSlice.SelfActive;
		bool pressedSelfActive = StatePressedNineSlice.SelfActive;
		bool disabledSelfActive = StateDisabledNineSlice.SelfActive;
		// Only zero counts as unselected. Modes 1, 2 and so on all share the selected look.
		if (Mode == 0)
		{
			StateNormalNineSlice.CopySettingsFrom(WidgetRules.Instance.SwitchButton.StateNormalNineSlice);
			StateHighlightedNineSlice.CopySettingsFrom(WidgetRules.Instance.SwitchButton.StateHighlightedNineSlice);
			StatePressedNineSlice.CopySettingsFrom(WidgetRules.Instance.SwitchButton.StatePressedNineSlice);
			StateDisabledNineSlice.CopySettingsFrom(WidgetRules.Instance.SwitchButton.StateDisabledNineSlice);
		}
		else
		{
			StateNormalNineSlice.CopySettingsFrom(WidgetRules.Instance.SwitchButton.StateNormalSelectedNineSlice);
			StateHighlightedNineSlice.CopySettingsFrom(WidgetRules.Instance.SwitchButton.StateHighlightedSelectedNineSlice);
			StatePressedNineSlice.CopySettingsFrom(WidgetRules.Instance.SwitchButton.StatePressedSelectedNineSlice);
			StateDisabledNineSlice.CopySettingsFrom(WidgetRules.Instance.SwitchButton.StateDisabledSelectedNineSlice);
		}
		StateNormalNineSlice.SelfActive = normalSelfActive;
		StateHighlightedNineSlice.SelfActive = highlightedSelfActive;
		StatePressedNineSlice.SelfActive = pressedSelfActive;
		StateDisabledNineSlice.SelfActive = disabledSelfActive;
	}
}
