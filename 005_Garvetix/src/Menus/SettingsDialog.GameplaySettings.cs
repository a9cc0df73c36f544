/*
 * Gives the gameplay page nine on/off options. Each field is a pending copy read from Settings
 * when the group is created. CreateSettingsGui adds one square toggle per field, seeded from that
 * field, and each toggle's SelectionChanged writes its state back into that field only. Settings
 * itself changes only when ApplySettings copies all nine fields across, so edits on the page stay
 * pending until then.
 */
using Garvetix.Localization;
using Halfling;
using Halfling.Gui;

namespace Garvetix.Menus
{
	partial class SettingsDialog
	{
		/// <summary>
		/// Overrides the two SettingsGroup members: CreateSettingsGui builds the page and
		/// ApplySettings commits the pending values.
		/// </summary>
		private class GameplaySettings : SettingsGroup
		{
			/// <summary>
			/// Read once at construction; if Settings changes while the dialog is open, these
			/// copies keep the older value until overwritten.
			/// </summary>
			private bool _allowShipDeselection = Settings.AllowShipDeselection;
			private bool _ctrlSelectsParts = Settings.CtrlSelectsParts;
			private bool _adHocFormations = Settings.AdHocFormations;
			private bool _autoFtlJump = Settings.AutoFtlJump;
			private bool _alwaysShowCommandWidgets = Settings.AlwaysShowCommandWidgets;
			private bool _preferWorldRelativeAttackAngle = Settings.PreferWorldRelativeAttackAngle;
			private bool _preferWorldRelativeFollowAngle = Settings.PreferWorldRelativeFollowAngle;
			private bool _showOnShipIndicators = Settings.ShowOnShipIndicators;
			private bool _partToolTips = Settings.PartToolTips;

			/// <summary>
			/// Writes every pending flag back in one pass, including ones the user never touched,
			/// which simply rewrites their existing value.
			/// </summary>
			public override void ApplySettings() {
				Settings.AllowShipDeselection = this._allowShipDeselection;
				Settings.CtrlSelectsParts = this._ctrlSelectsParts;
				Settings.AdHocFormations = this._adHocFormations;
				Settings.AutoFtlJump = this._autoFtlJump;
				Settings.AlwaysShowCommandWidgets = this._alwaysShowCommandWidgets;
				Settings.PreferWorldRelativeAttackAngle = this._preferWorldRelativeAttackAngle;
				Settings.PreferWorldRelativeFollowAngle = this._preferWorldRelativeFollowAngle;
				Settings.ShowOnShipIndicators = this._showOnShipIndicators;
				Settings.PartToolTips = this._partToolTips;
			}

			/// <summary>
			/// Toggles appear in the order they are added with AddChild, so moving a block moves
			/// the option on the page. Each block follows the same order: text, tooltip, height,
			/// initial state, add, then subscribe.
			/// </summary>
			public override void CreateSettingsGui(ScrollBox page) {
				ToggleButton toggleButton = new ToggleButton(ToggleButton.Style.Square);
				toggleButton.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Gameplay/AllowShipDeselection");
				toggleButton.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Gameplay/AllowShipDeselectionTip");
				// Every toggle uses the same 32-unit height, so rows line up; changing one alone
				// would make that row stand out.
				toggleButton.Height = 32f;
				// Set before SelectionChanged is subscribed, so any event raised by seeding the
				// toggle reaches no handler.
				toggleButton.IsSelected = this._allowShipDeselection;
				page.AddChild(toggleButton);
				// The lambda captures this block's own local toggle, so each handler reads the
				// state of the button it was attached to.
				toggleButton.SelectionChanged += ( a,  b) => this._allowShipDeselection = toggleButton.IsSelected;
				ToggleButton toggleButton2 = new ToggleButton(ToggleButton.Style.Square);
				toggleButton2.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Gameplay/CtrlSelectsParts");
				toggleButton2.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Gameplay/CtrlSelectsPartsTip");
				// Only this option turns on XML formatting, and it does so for all four visual
				// states, so the label's markup renders the same whether normal, highlighted,
				// pressed or disabled.
				toggleButton2.StateNormalTextRenderer.XmlFormatting = true;
				toggleButton2.StateHighlightedTextRenderer.XmlFormatting = true;
				toggleButton2.StatePressedTextRenderer.XmlFormatting = true;
				toggleButton2.StateDisabledTextRenderer.XmlFormatting = true;
				toggleButton2.Height = 32f;
				toggleButton2.IsSelected = this._ctrlSelectsParts;
				page.AddChild(toggleButton2);
				toggleButton2.SelectionChanged += ( a,  b) => this._ctrlSelectsParts = toggleButton2.IsSelected;
				ToggleButton toggleButton3 = new ToggleButton(ToggleButton.Style.Square);
				toggleButton3.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Gameplay/AdHocFormations");
				toggleButton3.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Gameplay/AdHocFormationsTip");
				toggleButton3.Height = 32f;
				toggleButton3.IsSelected = this._adHocFormations;
				page.AddChild(toggleButton3);
				toggleButton3.SelectionChanged += ( a,  b) => this._adHocFormations = toggleButton3.IsSelected;
				ToggleButton toggleButton4 = new ToggleButton(ToggleButton.Style.Square);
				toggleButton4.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Gameplay/AutoFtlJump");
				toggleButton4.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Gameplay/AutoFtlJumpTip");
				toggleButton4.Height = 32f;
				toggleButton4.IsSelected = this._autoFtlJump;
				page.AddChild(toggleButton4);
				toggleButton4.SelectionChanged += ( a,  b) => this._autoFtlJump = toggleButton4.IsSelected;
				ToggleButton toggleButton5 = new ToggleButton(ToggleButton.Style.Square);
				toggleButton5.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Gameplay/AlwaysShowCommandWidgets");
				toggleButton5.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Gameplay/AlwaysShowCommandWidgetsTip");
				toggleButton5.Height = 32f;
				toggleButton5.IsSelected = this._alwaysShowCommandWidgets;
				page.AddChild(toggleButton5);
				toggleButton5.SelectionChanged += ( a,  b) => this._alwaysShowCommandWidgets = toggleButton5.IsSelected;
				ToggleButton toggleButton6 = new ToggleButton(ToggleButton.Style.Square);
				toggleButton6.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Gameplay/PreferWorldRelativeAttackAngle");
				toggleButton6.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Gameplay/PreferWorldRelativeAttackAngleTip");
				toggleButton6.Height = 32f;
				toggleButton6.IsSelected = this._preferWorldRelativeAttackAngle;
				page.AddChild(toggleButton6);
				toggleButton6.SelectionChanged += ( a,  b) => this._preferWorldRelativeAttackAngle = toggleButton6.IsSelected;
				ToggleButton toggleButton7 = new ToggleButton(ToggleButton.Style.Square);
				toggleButton7.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Gameplay/PreferWorldRelativeFollowAngle");
				toggleButton7.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Gameplay/PreferWorldRelativeFollowAngleTip");
				toggleButton7.Height = 32f;
				toggleButton7.IsSelected = this._preferWorldRelativeFollowAngle;
				page.AddChild(toggleButton7);
				toggleButton7.SelectionChanged += ( a,  b) => this._preferWorldRelativeFollowAngle = toggleButton7.IsSelected;
				ToggleButton toggleButton8 = new ToggleButton(ToggleButton.Style.Square);
				toggleButton8.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Gameplay/OnShipIndicators");
				toggleButton8.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Gameplay/OnShipIndicatorsTip");
				toggleButton8.Height = 32f;
				toggleButton8.IsSelected = this._showOnShipIndicators;
				page.AddChild(toggleButton8);
				// Each toggle writes only its own field; a new option needs a field, a block here
				// and a matching line in ApplySettings.
				toggleButton8.SelectionChanged += ( a,  b) => this._showOnShipIndicators = toggleButton8.IsSelected;
				ToggleButton toggleButton9 = new ToggleButton(ToggleButton.Style.Square);
				toggleButton9.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Gameplay/PartToolTips");
				toggleButton9.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Gameplay/PartToolTipsTip");
				toggleButton9.Height = 32f;
				toggleButton9.IsSelected = this._partToolTips;
				page.AddChild(toggleButton9);
				// The last toggle added, so options added after it appear at the bottom of the
				// page.
				toggleButton9.SelectionChanged += ( a,  b) => this._partToolTips = toggleButton9.IsSelected;
			}
		}
	}
}
