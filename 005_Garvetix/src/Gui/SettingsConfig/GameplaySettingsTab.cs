/*
 * Keeps a working copy of the gameplay flags in Settings, lets toggle buttons edit that copy, and
 * writes it back in one step. Each field is seeded from its static Settings property when the tab
 * object is constructed. CreateSettingsGui builds one ToggleButton per field, starts it from the
 * field, and updates only the field on SelectionChanged, so clicks never touch Settings directly.
 * HasChanges compares every field with the live Settings value, and ApplySettings copies all of
 * them back. Because the snapshot is taken at construction, a Settings value changed elsewhere
 * afterwards counts as a pending change and is overwritten on apply.
 */
using Garvetix.Localization;
using Halfling.Gui;
using Halfling.Gui.Components.Toggles;
namespace Garvetix.Gui.SettingsConfig;

/// <summary>
/// Holds twenty-two bool fields, one per gameplay flag. To add a flag, it must appear in four
/// places: a field, a comparison in HasChanges, an assignment in ApplySettings, and a toggle in
/// CreateSettingsGui. If the HasChanges comparison is left out, edits to the new flag alone never
/// report a change.
/// </summary>
internal class GameplaySettingsTab : SettingsTab
{
	/// <summary>
	/// Each field is the pending value for the Settings property it is initialised from. Field
	/// initialisers can only read static members, so this runs once per tab instance, before the
	/// constructor body.
	/// </summary>
	private bool _allowShipDeselection = Settings.AllowShipDeselection;

	private bool _showAdvancedCommands = Settings.ShowAdvancedCommands;

	private bool _ctrlSelectsParts = Settings.CtrlSelectsParts;

	private bool _enableCollisionAvoidance = Settings.EnableCollisionAvoidance;

	private bool _enableArrivalMatching = Settings.EnableArrivalMatching;

	private bool _breakFormationToAttack = Settings.BreakFormationToAttack;

	private bool _autoFtlJump = Settings.AutoFtlJump;

	private bool _showAllCommands = Settings.ShowAllCommands;

	private bool _alwaysShowCommandWidgets = Settings.AlwaysShowCommandWidgets;

	private bool _preferShipRelativeAttackAngle = Settings.PreferShipRelativeAttackAngle;

	private bool _preferWorldRelativeFollowAngle = Settings.PreferWorldRelativeFollowAngle;

	private bool _directControlEnableWeapons = Settings.DirectControlEnableWeapons;

	private bool _directControlAimAssist = Settings.DirectControlAimAssist;

	private bool _directControlAutoBrake = Settings.DirectControlAutoBrake;

	private bool _directControlAutoFaceCursor = Settings.DirectControlAutoFaceCursor;

	private bool _directControlShowWeaponCoverage = Settings.DirectControlShowWeaponCoverage;

	private bool _showOnShipIndicators = Settings.ShowOnShipIndicators;

	private bool _showSelectedPartStatusBars = Settings.ShowSelectedPartStatusBars;

	/// <summary>
	/// Reads Settings.ShowZoomedOutBlibs, the property spelled that way. HasChanges and
	/// ApplySettings pair the same property with this field, so a rename must keep all three in
	/// step.
	/// </summary>
	private bool _showZoomedOutBlips = Settings.ShowZoomedOutBlibs;

	private bool _showOffScreenBlips = Settings.ShowOffScreenBlips;

	/// <summary>
	/// This can keep a value while its toggle is inactive, because off-screen blips are off.
	/// HasChanges still compares it and ApplySettings still writes it back.
	/// </summary>
	private bool _pingNearbyEnemies = Settings.PingNearbyEnemies;

	private bool _partToolTips = Settings.PartToolTips;

	/// <summary>
	/// Returns true when any of the twenty-two fields differs from its Settings property. The
	/// &amp;&amp; chain short-circuits at the first mismatch and falls to return true. Only when
	/// all twenty-one chained pairs match does the last flag decide. For example, if only
	/// PartToolTips was flipped, every chained comparison holds and the result is
	/// Settings.PartToolTips != _partToolTips, which is true. A toggle flipped twice gets its
	/// starting value back and no longer counts as a change.
	/// </summary>
	public override bool HasChanges()
	{
		if (Settings.AllowShipDeselection == _allowShipDeselection && Settings.ShowAdvancedCommands == _showAdvancedCommands && Settings.CtrlSelectsParts == _ctrlSelectsParts && Settings.EnableCollisionAvoidance == _enableCollisionAvoidance && Settings.EnableArrivalMatching == _enableArrivalMatching && Settings.BreakFormationToAttack == _breakFormationToAttack && Settings.AutoFtlJump == _autoFtlJump && Settings.ShowAllCommands == _showAllCommands && Settings.AlwaysShowCommandWidgets == _alwaysShowCommandWidgets && Settings.PreferShipRelativeAttackAngle == _preferShipRelativeAttackAngle && Settings.PreferWorldRelativeFollowAngle == _preferWorldRelativeFollowAngle && Settings.DirectControlEnableWeapons == _directControlEnableWeapons && Settings.DirectControlAimAssist == _directControlAimAssist && Settings.DirectControlAutoBrake == _directControlAutoBrake && Settings.DirectControlAutoFaceCursor == _directControlAutoFaceCursor && Settings.DirectControlShowWeaponCoverage == _directControlShowWeaponCoverage && Settings.ShowOnShipIndicators == _showOnShipIndicators && Settings.ShowSelectedPartStatusBars == _showSelectedPartStatusBars && Settings.ShowZoomedOutBlibs == _showZoomedOutBlips && Settings.ShowOffScreenBlips == _showOffScreenBlips && Settings.PingNearbyEnemies == _pingNearbyEnemies)
		{
			// This is the twenty-second comparison, kept outside the chain. It is reached only
			// when every other field matches Settings.
			return Settings.PartToolTips != _partToolTips;
		}
		return true;
	}

	/// <summary>
	/// Writes every field back unconditionally, including ones that were never edited. If each
	/// Settings property reads back what it was given, HasChanges returns false straight
	/// afterwards. A second call without further edits assigns the same values again.
	/// </summary>
	public override void ApplySettings()
	{
		Settings.AllowShipDeselection = _allowShipDeselection;
		Settings.ShowAdvancedCommands = _showAdvancedCommands;
		Settings.CtrlSelectsParts = _ctrlSelectsParts;
		Settings.EnableCollisionAvoidance = _enableCollisionAvoidance;
		Settings.EnableArrivalMatching = _enableArrivalMatching;
		Settings.BreakFormationToAttack = _breakFormationToAttack;
		Settings.AutoFtlJump = _autoFtlJump;
		Settings.ShowAllCommands = _showAllCommands;
		Settings.AlwaysShowCommandWidgets = _alwaysShowCommandWidgets;
		Settings.PreferShipRelativeAttackAngle = _preferShipRelativeAttackAngle;
		Settings.PreferWorldRelativeFollowAngle = _preferWorldRelativeFollowAngle;
		Settings.DirectControlEnableWeapons = _directControlEnableWeapons;
		Settings.DirectControlAimAssist = _directControlAimAssist;
		Settings.DirectControlAutoBrake = _directControlAutoBrake;
		Settings.DirectControlAutoFaceCursor = _directControlAutoFaceCursor;
		Settings.DirectControlShowWeaponCoverage = _directControlShowWeaponCoverage;
		Settings.ShowOnShipIndicators = _showOnShipIndicators;
		Settings.ShowSelectedPartStatusBars = _showSelectedPartStatusBars;
		Settings.ShowZoomedOutBlibs = _showZoomedOutBlips;
		Settings.ShowOffScreenBlips = _showOffScreenBlips;
		Settings.PingNearbyEnemies = _pingNearbyEnemies;
		Settings.PartToolTips = _partToolTips;
	}

	/// <summary>
	/// Fills the page with four category boxes: interface, commands, direct control and overlays.
	/// Each is filled with toggles in a fixed pattern: a localised label and tooltip, a 32-unit
	/// height, a starting state from the pending field, AddChild, then a handler that copies
	/// IsSelected back into the field. The widgets start from the pending fields rather than from
	/// Settings, so building the GUI again on the same instance shows unapplied edits.
	/// </summary>
	public override void CreateSettingsGui(ScrollBox page)
	{
		// CreateCategoryBox comes from SettingsTab. The box it returns is the parent for the
		// toggles below, and it is also passed to AddChildrenLocationTweens at the end.
		LayoutBox interfaceBox = CreateCategoryBox(page, Strings.KeyString("Settings/Gameplay/InterfaceLbl"));
		ToggleButton allowShipDeselection = new ToggleButton();
		allowShipDeselection.TextProvider = Strings.KeyString("Settings/Gameplay/AllowShipDeselection");
		allowShipDeselection.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/AllowShipDeselectionTip");
		allowShipDeselection.Height = 32f;
		// IsSelected is set before SelectionChanged is subscribed. Any event raised by this
		// initial assignment therefore reaches no handler of this tab, and the field is not
		// rewritten from itself.
		allowShipDeselection.IsSelected = _allowShipDeselection;
		interfaceBox.AddChild(allowShipDeselection);
		// The anonymous delegate captures the local button and reads its IsSelected after the
		// change. The field then always mirrors the widget's latest state rather than a value
		// passed in by the event.
		allowShipDeselection.SelectionChanged += delegate
		{
			_allowShipDeselection = allowShipDeselection.IsSelected;
		};
		ToggleButton showAdvancedCommands = new ToggleButton();
		showAdvancedCommands.TextProvider = Strings.KeyString("Settings/Gameplay/ShowAdvancedCommands");
		showAdvancedCommands.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/ShowAdvancedCommandsTip");
		showAdvancedCommands.Height = 32f;
		showAdvancedCommands.IsSelected = _showAdvancedCommands;
		interfaceBox.AddChild(showAdvancedCommands);
		showAdvancedCommands.SelectionChanged += delegate
		{
			_showAdvancedCommands = showAdvancedCommands.IsSelected;
		};
		ToggleButton ctrlSelectsParts = new ToggleButton();
		ctrlSelectsParts.TextProvider = Strings.KeyString("Settings/Gameplay/CtrlSelectsParts");
		ctrlSelectsParts.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/CtrlSelectsPartsTip");
		// XmlFormatting is switched on for all four state renderers, so this label's text is
		// treated as markup in normal, highlighted, pressed and disabled states alike. No other
		// toggle here does this. A label whose localised text gains markup needs the same four
		// assignments.
		ctrlSelectsParts.StateNormalTextRenderer.XmlFormatting = true;
		ctrlSelectsParts.StateHighlightedTextRenderer.XmlFormatting = true;
		ctrlSelectsParts.StatePressedTextRenderer.XmlFormatting = true;
		ctrlSelectsParts.StateDisabledTextRenderer.XmlFormatting = true;
		ctrlSelectsParts.Height = 32f;
		ctrlSelectsParts.IsSelected = _ctrlSelectsParts;
		interfaceBox.AddChild(ctrlSelectsParts);
		ctrlSelectsParts.SelectionChanged += delegate
		{
			_ctrlSelectsParts = ctrlSelectsParts.IsSelected;
		};
		// Starts the commands category. Its six toggles write to fields whose comparisons sit in
		// the middle of the HasChanges chain.
		LayoutBox commandsBox = CreateCategoryBox(page, Strings.KeyString("Settings/Gameplay/CommandsLbl"));
		ToggleButton collisionAvoidance = new ToggleButton();
		collisionAvoidance.TextProvider = Strings.KeyString("Settings/Gameplay/EnableCollisionAvoidance");
		collisionAvoidance.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/EnableCollisionAvoidanceTip");
		collisionAvoidance.Height = 32f;
		collisionAvoidance.IsSelected = _enableCollisionAvoidance;
		commandsBox.AddChild(collisionAvoidance);
		collisionAvoidance.SelectionChanged += delegate
		{
			_enableCollisionAvoidance = collisionAvoidance.IsSelected;
		};
		ToggleButton arrivalMatching = new ToggleButton();
		arrivalMatching.TextProvider = Strings.KeyString("Settings/Gameplay/EnableArrivalMatching");
		arrivalMatching.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/EnableArrivalMatchingTip");
		arrivalMatching.Height = 32f;
		arrivalMatching.IsSelected = _enableArrivalMatching;
		commandsBox.AddChild(arrivalMatching);
		arrivalMatching.SelectionChanged += delegate
		{
			_enableArrivalMatching = arrivalMatching.IsSelected;
		};
		ToggleButton breakToAttack = new ToggleButton();
		breakToAttack.TextProvider = Strings.KeyString("Settings/Gameplay/BreakFormationToAttack");
		breakToAttack.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/BreakFormationToAttackTip");
		breakToAttack.Height = 32f;
		breakToAttack.IsSelected = _breakFormationToAttack;
		commandsBox.AddChild(breakToAttack);
		breakToAttack.SelectionChanged += delegate
		{
			_breakFormationToAttack = breakToAttack.IsSelected;
		};
		ToggleButton showAllCommands = new ToggleButton();
		showAllCommands.TextProvider = Strings.KeyString("Settings/Gameplay/ShowAllCommands");
		showAllCommands.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/ShowAllCommandsTip");
		showAllCommands.Height = 32f;
		showAllCommands.IsSelected = _showAllCommands;
		commandsBox.AddChild(showAllCommands);
		showAllCommands.SelectionChanged += delegate
		{
			_showAllCommands = showAllCommands.IsSelected;
		};
		ToggleButton alwaysShowCommandWidgets = new ToggleButton();
		alwaysShowCommandWidgets.TextProvider = Strings.KeyString("Settings/Gameplay/AlwaysShowCommandWidgets");
		alwaysShowCommandWidgets.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/AlwaysShowCommandWidgetsTip");
		alwaysShowCommandWidgets.Height = 32f;
		alwaysShowCommandWidgets.IsSelected = _alwaysShowCommandWidgets;
		commandsBox.AddChild(alwaysShowCommandWidgets);
		alwaysShowCommandWidgets.SelectionChanged += delegate
		{
			_alwaysShowCommandWidgets = alwaysShowCommandWidgets.IsSelected;
		};
		ToggleButton preferShipRelativeAttackAngle = new ToggleButton();
		preferShipRelativeAttackAngle.TextProvider = Strings.KeyString("Settings/Gameplay/PreferShipRelativeAttackAngle");
		preferShipRelativeAttackAngle.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/PreferShipRelativeAttackAngleTip");
		preferShipRelativeAttackAngle.Height = 32f;
		preferShipRelativeAttackAngle.IsSelected = _preferShipRelativeAttackAngle;
		commandsBox.AddChild(preferShipRelativeAttackAngle);
		preferShipRelativeAttackAngle.SelectionChanged += delegate
		{
			_preferShipRelativeAttackAngle = preferShipRelativeAttackAngle.IsSelected;
		};
		ToggleButton preferWorldRelativeFollowAngle = new ToggleButton();
		preferWorldRelativeFollowAngle.TextProvider = Strings.KeyString("Settings/Gameplay/PreferWorldRelativeFollowAngle");
		preferWorldRelativeFollowAngle.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/PreferWorldRelativeFollowAngleTip");
		preferWorldRelativeFollowAngle.Height = 32f;
		preferWorldRelativeFollowAngle.IsSelected = _preferWorldRelativeFollowAngle;
		commandsBox.AddChild(preferWorldRelativeFollowAngle);
		preferWorldRelativeFollowAngle.SelectionChanged += delegate
		{
			_preferWorldRelativeFollowAngle = preferWorldRelativeFollowAngle.IsSelected;
		};
		// This toggle is added to the commands box last, after the angle toggles, even though its
		// field is declared earlier. HasChanges and ApplySettings do not depend on widget order.
		ToggleButton autoFtlJump = new ToggleButton();
		autoFtlJump.TextProvider = Strings.KeyString("Settings/Gameplay/AutoFtlJump");
		autoFtlJump.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/AutoFtlJumpTip");
		autoFtlJump.Height = 32f;
		autoFtlJump.IsSelected = _autoFtlJump;
		commandsBox.AddChild(autoFtlJump);
		autoFtlJump.SelectionChanged += delegate
		{
			_autoFtlJump = autoFtlJump.IsSelected;
		};
		// Starts the direct-control category. The weapons toggle created first acts as the
		// controller for the aim-assist entry below.
		LayoutBox directControlBox = CreateCategoryBox(page, Strings.KeyString("Settings/Gameplay/DirectControlLbl"));
		// enableWeapons must exist before aimAssist is registered in its ComponentToggles. The
		// aim-assist button itself must already be built and added when that entry is made.
		ToggleButton enableWeapons = new ToggleButton();
		enableWeapons.TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlEnableWeapons");
		enableWeapons.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlEnableWeaponsTip");
		enableWeapons.Height = 32f;
		enableWeapons.IsSelected = _directControlEnableWeapons;
		directControlBox.AddChild(enableWeapons);
		enableWeapons.SelectionChanged += delegate
		{
			_directControlEnableWeapons = enableWeapons.IsSelected;
		};
		ToggleButton aimAssist = new ToggleButton();
		aimAssist.TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlAimAssist");
		aimAssist.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlAimAssistTip");
		aimAssist.Height = 32f;
		aimAssist.IsSelected = _directControlAimAssist;
		directControlBox.AddChild(aimAssist);
		// Registers aimAssist under enableWeapons' selection controller, on while selected, so aim
		// assist follows the weapons toggle's selection state. Only the widget is affected.
		// _directControlAimAssist keeps its last value and ApplySettings writes it back even while
		// weapons are off.
		enableWeapons.ComponentToggles[aimAssist] = new SelectionStateToggle(enableWeapons.SelectionController, true);
		aimAssist.SelectionChanged += delegate
		{
			_directControlAimAssist = aimAssist.IsSelected;
		};
		ToggleButton autoBrake = new ToggleButton();
		autoBrake.TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlAutoBrake");
		autoBrake.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlAutoBrakeTip");
		autoBrake.Height = 32f;
		autoBrake.IsSelected = _directControlAutoBrake;
		directControlBox.AddChild(autoBrake);
		autoBrake.SelectionChanged += delegate
		{
			_directControlAutoBrake = autoBrake.IsSelected;
		};
		ToggleButton autoFaceCursor = new ToggleButton();
		autoFaceCursor.TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlAutoFaceCursor");
		autoFaceCursor.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlAutoFaceCursorTip");
		autoFaceCursor.Height = 32f;
		autoFaceCursor.IsSelected = _directControlAutoFaceCursor;
		directControlBox.AddChild(autoFaceCursor);
		autoFaceCursor.SelectionChanged += delegate
		{
			_directControlAutoFaceCursor = autoFaceCursor.IsSelected;
		};
		ToggleButton showWeaponCoverage = new ToggleButton();
		showWeaponCoverage.TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlShowWeaponCoverage");
		showWeaponCoverage.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/DirectControlShowWeaponCoverageTip");
		showWeaponCoverage.Height = 32f;
		showWeaponCoverage.IsSelected = _directControlShowWeaponCoverage;
		directControlBox.AddChild(showWeaponCoverage);
		showWeaponCoverage.SelectionChanged += delegate
		{
			_directControlShowWeaponCoverage = showWeaponCoverage.IsSelected;
		};
		// Starts the overlays category. Two of its toggles are linked: the off-screen blips toggle
		// governs whether the ping toggle is active.
		LayoutBox overlaysBox = CreateCategoryBox(page, Strings.KeyString("Settings/Gameplay/OverlaysLbl"));
		ToggleButton zoomedOutBlips = new ToggleButton();
		zoomedOutBlips.TextProvider = Strings.KeyString("Settings/Gameplay/ZoomedOutBlips");
		zoomedOutBlips.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/ZoomedOutBlipsTip");
		zoomedOutBlips.Height = 32f;
		zoomedOutBlips.IsSelected = _showZoomedOutBlips;
		overlaysBox.AddChild(zoomedOutBlips);
		zoomedOutBlips.SelectionChanged += delegate
		{
			_showZoomedOutBlips = zoomedOutBlips.IsSelected;
		};
		// Besides writing its own field, this button drives pingNearbyEnemies.SelfActive through a
		// second SelectionChanged handler added further down.
		ToggleButton offScreenBlips = new ToggleButton();
		offScreenBlips.TextProvider = Strings.KeyString("Settings/Gameplay/OffScreenBlips");
		offScreenBlips.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/OffScreenBlipsTip");
		offScreenBlips.Height = 32f;
		offScreenBlips.IsSelected = _showOffScreenBlips;
		overlaysBox.AddChild(offScreenBlips);
		offScreenBlips.SelectionChanged += delegate
		{
			_showOffScreenBlips = offScreenBlips.IsSelected;
		};
		ToggleButton pingNearbyEnemies = new ToggleButton();
		pingNearbyEnemies.TextProvider = Strings.KeyString("Settings/Gameplay/PingNearbyEnemies");
		pingNearbyEnemies.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/PingNearbyEnemiesTip");
		pingNearbyEnemies.Height = 32f;
		pingNearbyEnemies.IsSelected = _pingNearbyEnemies;
		// The ping toggle's starting state is taken from the off-screen toggle's current
		// selection, which was just set from _showOffScreenBlips. With off-screen blips off, the
		// ping toggle starts inactive.
		pingNearbyEnemies.SelfActive = offScreenBlips.IsSelected;
		overlaysBox.AddChild(pingNearbyEnemies);
		// This is a second subscriber on offScreenBlips, alongside the one that writes
		// _showOffScreenBlips. Both run on each change. Turning blips off deactivates the ping
		// toggle but leaves its IsSelected and _pingNearbyEnemies as they were.
		offScreenBlips.SelectionChanged += delegate
		{
			pingNearbyEnemies.SelfActive = offScreenBlips.IsSelected;
		};
		// This handler is attached only after SelfActive is first assigned. Setting SelfActive
		// does not run it unless SelfActive itself changes the selection.
		pingNearbyEnemies.SelectionChanged += delegate
		{
			_pingNearbyEnemies = pingNearbyEnemies.IsSelected;
		};
		// Added to the overlays box after the ping toggle, even though its field is declared
		// before several others. The field order and the HasChanges order do not follow the widget
		// order.
		ToggleButton onShipIndicators = new ToggleButton();
		onShipIndicators.TextProvider = Strings.KeyString("Settings/Gameplay/OnShipIndicators");
		onShipIndicators.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/OnShipIndicatorsTip");
		onShipIndicators.Height = 32f;
		onShipIndicators.IsSelected = _showOnShipIndicators;
		overlaysBox.AddChild(onShipIndicators);
		onShipIndicators.SelectionChanged += delegate
		{
			_showOnShipIndicators = onShipIndicators.IsSelected;
		};
		ToggleButton selectedPartStatusBars = new ToggleButton();
		selectedPartStatusBars.TextProvider = Strings.KeyString("Settings/Gameplay/SelectedPartStatusBars");
		selectedPartStatusBars.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/SelectedPartStatusBarsTip");
		selectedPartStatusBars.Height = 32f;
		selectedPartStatusBars.IsSelected = _showSelectedPartStatusBars;
		overlaysBox.AddChild(selectedPartStatusBars);
		selectedPartStatusBars.SelectionChanged += delegate
		{
			_showSelectedPartStatusBars = selectedPartStatusBars.IsSelected;
		};
		// This is the last toggle. Its field is the one HasChanges checks outside the && chain.
		ToggleButton partToolTips = new ToggleButton();
		partToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/PartToolTips");
		partToolTips.ToolTips.TextProvider = Strings.KeyString("Settings/Gameplay/PartToolTipsTip");
		partToolTips.Height = 32f;
		partToolTips.IsSelected = _partToolTips;
		overlaysBox.AddChild(partToolTips);
		partToolTips.SelectionChanged += delegate
		{
			_partToolTips = partToolTips.IsSelected;
		};
		// Location tweens are added for the page's children, meaning the category boxes, and for
		// each box's toggles. This runs only after every AddChild, so all widgets exist by then. A
		// new category box has to be added to this list, or its children get no tweens.
		WidgetRules.AddChildrenLocationTweens(page.Children);
		WidgetRules.AddChildrenLocationTweens(interfaceBox.Children);
		WidgetRules.AddChildrenLocationTweens(commandsBox.Children);
		WidgetRules.AddChildrenLocationTweens(directControlBox.Children);
		WidgetRules.AddChildrenLocationTweens(overlaysBox.Children);
	}
}
