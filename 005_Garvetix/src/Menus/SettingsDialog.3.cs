/*
 * Builds the miscellaneous page of the settings dialog: a language drop list, drop lists for the
 * version check mode and the FPS display, several toggles, and a button that resets tutorials.
 * Each control starts from a private field that is copied from Settings or App.Director when the
 * group is constructed. Each control's handler writes the user's choice back into that field, not
 * into Settings. Language and the tutorial reset are the exceptions: both act at once, through
 * Strings.LoadLanguage and Settings.TutorialPageStates.Clear.
 */
using System;
using System.Collections.Generic;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Dialogs;
using KeyCode = Halfling.Input.KeyCode;
using Halfling.Gui.Components.Layout;
using Halfling.Input;
using Color = System.Drawing.Color;

namespace Garvetix.Menus
{
	partial class SettingsDialog : DialogBase
	{
		private partial class MiscSettings : SettingsGroup
		{
			/// <summary>
			/// The FPS drop list offers only these three modes, so a DebugMode outside this list
			/// leaves that drop list with nothing selected.
			/// </summary>
			static readonly List<DebugMode> SELECTABLE_DEBUG_MODES = new List<DebugMode>
			{
				DebugMode.ShowNone,
				DebugMode.ShowFpsInCorner,
				DebugMode.ShowFpsFollowsCursor
			};
			/// <summary>
			/// The version check drop list offers these three modes, and a stored mode outside them
			/// is shown as Stable when the list is built.
			/// </summary>
			static readonly List<VersionCheckMode> SELECTABLE_VERSION_CHECK_MODES = new List<VersionCheckMode>
			{
				VersionCheckMode.Off,
				VersionCheckMode.Stable,
				VersionCheckMode.Unstable
			};

			/// <summary>
			/// Working copies taken at construction; the handlers in CreateSettingsGui update only
			/// these fields, so Settings keeps its values while the user edits them.
			/// </summary>
			VersionCheckMode _versionCheckMode = Settings.VersionCheckMode;
			bool _lockCursor = Settings.LockCursor;
			bool _pauseOnLostFocus = Settings.AutoPauseOnLostFocus;
			DebugMode _debugMode = App.Director.DebugMode;
			bool _enableMetrics = Settings.EnableMetrics;
			bool _warnOutOfDateGpuDrivers = Settings.WarnOutOfDateGpuDrivers;
			bool _showTutorials = Settings.ShowTutorials;

			/// <summary>
			/// Captured at construction, before the language drop list can change
			/// Strings.CurrentLanguage through LoadLanguage.
			/// </summary>
			readonly LanguageInfo _originalLang = Garvetix.Localization.Strings.CurrentLanguage;

			public MiscSettings()
			{
			}

			public override void CreateSettingsGui(ScrollBox page)
			{
				var language = new DropList();
				language.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/LanguageTip");
				// Each available language becomes a list item showing its Name, and the binding
				// maps the item back to its LanguageInfo on selection.
				var languageBinding = language.ListBox.Children.BindToData(
					Garvetix.Localization.Strings.GetAvailableLanguages(),
					lang => new ListItem { Text = lang.Name }, null);
				language.SelectedWidget = languageBinding.GetWidgetForData(Strings.CurrentLanguage);
				WrapInLabeledBox(language, page, Strings.KeyString("Settings/Misc/Language"));
				// Unlike the other controls, choosing a language is not held in a field:
				// LoadLanguage is called as soon as an item is selected.
				language.ListBox.SelectionManager.WidgetSelected += (a, b) =>
				{
					var selectedLang = languageBinding.GetDataForWidget(language.SelectedWidget);
					Strings.LoadLanguage(selectedLang);
				};

				var versionCheckMode = new DropList();
				versionCheckMode.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/VersionCheckModeLblTip");
				var versionCheckModeBinding = versionCheckMode.ListBox.Children.BindToData(
					SELECTABLE_VERSION_CHECK_MODES,
					mode =>
					{
						var listItem = new ListItem();
						// A mode added to SELECTABLE_VERSION_CHECK_MODES without a matching case
						// reaches the default branch and makes building the list throw
						// ArgumentOutOfRangeException.
						switch (mode)
						{
							case VersionCheckMode.Off:
								listItem.TextProvider = Strings.KeyString("Settings/Misc/VersionCheckMode/Off");
								listItem.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/VersionCheckMode/OffTip");
								break;
							case VersionCheckMode.Stable:
								listItem.TextProvider = Strings.KeyString("Settings/Misc/VersionCheckMode/Stable");
								listItem.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/VersionCheckMode/StableTip");
								break;
							case VersionCheckMode.Unstable:
								listItem.TextProvider = Strings.KeyString("Settings/Misc/VersionCheckMode/Unstable");
								listItem.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/VersionCheckMode/UnstableTip");
								break;
							default:
								throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
						}
						return listItem;
					}, null);
				// For a stored mode outside the list, Stable is shown, but _versionCheckMode keeps
				// the stored value until the user actually picks an entry.
				versionCheckMode.SelectedWidget = versionCheckModeBinding.HasWidgetForData(_versionCheckMode)
					? versionCheckModeBinding.GetWidgetForData(_versionCheckMode)
					: versionCheckModeBinding.GetWidgetForData(VersionCheckMode.Stable);
				WrapInLabeledBox(versionCheckMode, page, Strings.KeyString("Settings/Misc/VersionCheckModeLbl"));
				versionCheckMode.ListBox.SelectionManager.WidgetSelected += (a, b) =>
				{
					_versionCheckMode = versionCheckModeBinding.GetDataForWidget(versionCheckMode.SelectedWidget);
				};

				var showFps = new DropList();
				showFps.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/ShowFpsTip");
				var showFpsBinding = showFps.ListBox.Children.BindToData(
					SELECTABLE_DEBUG_MODES,
					mode =>
					{
						var listItem = new ListItem();
						// No default branch here, so a mode without a case yields a list item with
						// no text or tooltip instead of an exception.
						switch (mode)
						{
							case DebugMode.ShowNone:
								listItem.TextProvider = Strings.KeyString("Settings/Misc/FpsNone");
								listItem.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/FpsNoneTip");
								break;
							case DebugMode.ShowFpsInCorner:
								listItem.TextProvider = Strings.KeyString("Settings/Misc/FpsInCorner");
								listItem.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/FpsInCornerTip");
								break;
							case DebugMode.ShowFpsFollowsCursor:
								listItem.TextProvider = Strings.KeyString("Settings/Misc/FpsFollowsCursor");
								listItem.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/FpsFollowsCursorTip");
								break;
						}
						return listItem;
					}, null);
				// For example, if App.Director.DebugMode holds a mode not in
				// SELECTABLE_DEBUG_MODES, no item is selected and _debugMode stays unchanged.
				showFps.SelectedWidget = showFpsBinding.HasWidgetForData(_debugMode) ? showFpsBinding.GetWidgetForData(_debugMode) : null;
				WrapInLabeledBox(showFps, page, Strings.KeyString("Settings/Misc/ShowFps"));
				showFps.ListBox.SelectionManager.WidgetSelected += (a, b) =>
				{
					// Keeps the last chosen mode when the selection is cleared, since
					// GetDataForWidget would otherwise receive a null widget.
					if (showFps.SelectedWidget != null)
						_debugMode = showFpsBinding.GetDataForWidget(showFps.SelectedWidget);
				};

				// The toggles all follow one pattern: IsSelected starts from the working field and
				// SelectionChanged copies the new state back into it.
				var lockCursor = new ToggleButton()
				{
					TextProvider = Strings.KeyString("Settings/Misc/LockCursor"),
					ToolTips = { TextProvider = Strings.KeyString("Settings/Misc/LockCursorTip") },
					Height = 32,
					IsSelected = _lockCursor
				};
				page.AddChild(lockCursor);
				lockCursor.SelectionChanged += (a, b) =>
				{
					_lockCursor = lockCursor.IsSelected;
				};

				var pauseOnLostFocus = new ToggleButton()
				{
					TextProvider = Strings.KeyString("Settings/Misc/LostFocusPause"),
					ToolTips = { TextProvider = Strings.KeyString("Settings/Misc/LostFocusPauseTip") },
					Height = 32,
					IsSelected = _pauseOnLostFocus
				};
				page.AddChild(pauseOnLostFocus);
				pauseOnLostFocus.SelectionChanged += (a, b) =>
				{
					_pauseOnLostFocus = pauseOnLostFocus.IsSelected;
				};

				var sendMetrics = new ToggleButton()
				{
					TextProvider = Strings.KeyString("Settings/Misc/SendMetrics"),
					ToolTips = { TextProvider = Strings.KeyString("Settings/Misc/SendMetricsTip") },
					Height = 32,
					IsSelected = _enableMetrics
				};
				page.AddChild(sendMetrics);
				sendMetrics.SelectionChanged += (a, b) =>
				{
					_enableMetrics = sendMetrics.IsSelected;
				};

				var warnGpuDrivers = new ToggleButton()
				{
					TextProvider = Strings.KeyString("Settings/Misc/WarnOutOfDateGpuDrivers"),
					ToolTips = { TextProvider = Strings.KeyString("Settings/Misc/WarnOutOfDateGpuDriversTip") },
					Height = 32,
					IsSelected = _warnOutOfDateGpuDrivers
				};
				page.AddChild(warnGpuDrivers);
				warnGpuDrivers.SelectionChanged += (a, b) =>
				{
					_warnOutOfDateGpuDrivers = warnGpuDrivers.IsSelected;
				};

				// Toggle for tutorials
				{
					// This toggle only decides whether tutorials are shown; the stored per-page
					// tutorial state is cleared separately by the button below.
					var showTutorials = new ToggleButton() {
						TextProvider = Strings.KeyString("Settings/Misc/ShowTutorials"),
						ToolTips = { TextProvider = Strings.KeyString("Settings/Misc/ShowTutorialsTip") },
						Height = 32,
						IsSelected = _showTutorials
					};
					page.AddChild(showTutorials);
					showTutorials.SelectionChanged += (a, b) =>
					{
						_showTutorials = showTutorials.IsSelected;
					};
				}

				// Reset tutorials
				{
					var resetTutorials = new Button()
					{
						TextProvider = Strings.KeyString("Settings/Misc/ResetTutorials"),
                        Height = 32,
                    };

					// Confirm before resetting tutorials
					resetTutorials.Clicked += async (a, b) =>
					{
						// The lambda is async, so the click handler returns while the confirmation
						// dialog is open, and the rest runs once the user answers.
						TwoButtonDialog.DialogResponse result = await TwoButtonDialog.Show(Strings.GetText("Settings/Misc/ConfirmResetTutorials"));
                        if (result == TwoButtonDialog.DialogResponse.Yes)
						{
							// Only a Yes answer clears the stored states, and it changes Settings
							// at once, regardless of what happens to the working fields above.
							Settings.TutorialPageStates.Clear();
						}
					};

					page.AddChild(resetTutorials);
				}
			}
		}
	}
}
