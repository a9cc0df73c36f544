/*
 * Groups of editable settings for a settings dialog. Each group copies the current values from the
 * static Settings into private fields when it is constructed, and those copies are what its
 * controls read and edit. For the save group, CreateSettingsGui builds toggles and numeric text
 * fields whose handlers write only to those fields, clamping typed numbers as they change.
 * ApplySettings then copies the fields back to Settings. The multiplayer group's ApplySettings
 * also raises an event, but only when the ship colour mode really changes.
 */
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Rooms;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Garvetix.Gui
{
	internal partial class SettingsDialog : DialogBase
	{
		private partial class DesignerSettings : SettingsGroup
		{
			/// <summary>
			/// A static list of two build tools, Grab and Select, shared by every instance;
			/// readonly fixes the reference, not the contents.
			/// </summary>
			private static readonly List<DefaultBuildTool> SELECTABLE_DEFAULT_BUILD_TOOLS = new List<DefaultBuildTool>
			{
				DefaultBuildTool.Grab,
				DefaultBuildTool.Select
			};

			/// <summary>
			/// The same two choices, Grab and Select, for the decal tool.
			/// </summary>
			private static readonly List<DefaultDecalTool> SELECTABLE_DEFAULT_DECAL_TOOLS = new List<DefaultDecalTool>
			{
				DefaultDecalTool.Grab,
				DefaultDecalTool.Select
			};

			/// <summary>
			/// Each field reads Settings once, during construction, so a later change to Settings
			/// is not seen by an instance that already exists.
			/// </summary>
			private bool _buildAutoFocus = Settings.BuildAutoFocus;

			private bool _buildAutoRotate = Settings.BuildAutoRotate;

			private bool _buildAutoInteriors = Settings.BuildAutoInteriors;

			private bool _buildAllowOverwrite = Settings.BuildAllowOverwrite;

			private bool _grabLeavesCorridors = Settings.GrabLeavesCorridors;

			private bool _buildAutoDoors = Settings.BuildAutoDoors;

			private bool _buildEnforceCrewAccess = Settings.BuildEnforceCrewAccess;

			private bool _autoHireCrew = Settings.AutoHireCrew;

			private bool _blueprintAutoPause = Settings.BlueprintAutoPause;

			private bool _showInvalidBlueprints = Settings.ShowInvalidBlueprints;

			private bool _showAutoRemovedParts = Settings.ShowAutoRemovedParts;

			private bool _partToolTipsDefaultToStats = Settings.PartToolTipsDefaultToStats;

			private DefaultBuildTool _defaultBuildTool = Settings.DefaultBuildTool;

			private int _rowsOfParts = Settings.RowsOfParts;

			private bool _paintAutoFocus = Settings.PaintAutoFocus;

			private bool _paintAutoRotate = Settings.PaintAutoRotate;

			private bool _paintAllowOverwrite = Settings.PaintAllowOverwrite;

			private bool _showAutoRemovedDecals = Settings.ShowAutoRemovedDecals;

			private DefaultDecalTool _defaultDecalTool = Settings.DefaultDecalTool;

			private bool _crewAutoFocus = Settings.CrewAutoFocus;

			private bool _crewAutoRotate = Settings.CrewAutoRotate;

			private bool _repairAutoFocus = Settings.RepairAutoFocus;

			private bool _repairAutoRotate = Settings.RepairAutoRotate;

			private bool _repairAutoDoors = Settings.RepairAutoDoors;

			public DesignerSettings()
			{
			}
		}

		private class SaveSettings : SettingsGroup
		{
			/// <summary>
			/// These snapshots are the only state the save controls edit; Settings itself changes
			/// only when ApplySettings runs.
			/// </summary>
			private bool _autoSave = Settings.AutoSave;

			private Time _autoSaveInterval = Settings.AutoSaveInterval;

			private bool _ftlAutoSave = Settings.FtlAutoSave;

			private int _autoSavesToKeep = Settings.AutoSavesToKeep;

			private int _quickSavesToKeep = Settings.QuickSavesToKeep;

			private bool _saveLostShips = Settings.SaveLostShips;

			private int _lostShipsToKeep = Settings.LostShipsTokeep;

			public SaveSettings()
			{
			}

			/// <summary>
			/// Copies every field back without checking it again. Edited values were already
			/// clamped by the text handlers, but a value that was never edited is written back
			/// exactly as it was read.
			/// </summary>
			public override void ApplySettings()
			{
				Settings.AutoSave = _autoSave;
				Settings.AutoSaveInterval = _autoSaveInterval;
				Settings.FtlAutoSave = _ftlAutoSave;
				Settings.AutoSavesToKeep = _autoSavesToKeep;
				Settings.QuickSavesToKeep = _quickSavesToKeep;
				Settings.SaveLostShips = _saveLostShips;
				Settings.LostShipsTokeep = _lostShipsToKeep;
			}

			/// <summary>
			/// Builds two category boxes on the page, one for saved games and one for saved ships.
			/// Each control starts from its field, and its handler captures the local control and
			/// updates only that field.
			/// </summary>
			public override void CreateSettingsGui(ScrollBox page)
			{
				LayoutBox layoutBox = SettingsDialog.CreateCategoryBox(page, Strings.KeyString("Settings/Saves/SavedGamesLbl"));
				ToggleButton toggleButton = new ToggleButton();
				toggleButton.TextProvider = Strings.KeyString("Settings/Saves/AutoSave");
				toggleButton.ToolTips.TextProvider = Strings.KeyString("Settings/Saves/AutoSaveTip");
				toggleButton.Height = 32f;
				toggleButton.IsSelected = _autoSave;
				layoutBox.AddChild(toggleButton);
				toggleButton.SelectionChanged += delegate
				{
					_autoSave = toggleButton.IsSelected;
				};
				// Row for the auto-save interval, padded 32 on the left so it sits indented under
				// the auto-save toggle.
				LayoutBox layoutBox2 = new LayoutBox();
				layoutBox2.Height = 28f;
				layoutBox2.NineSlice.Flags = NineSliceFlags.None;
				layoutBox2.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
				layoutBox2.Children.BorderPadding = new Borders(32f, 0f, 0f, 0f);
				layoutBox.AddChild(layoutBox2);
				// Registers the row in the toggle's ComponentToggles with a SelectionStateToggle
				// on the toggle's selection controller and true, so the row's state follows the
				// auto-save selection.
				toggleButton.ComponentToggles[layoutBox2] = new SelectionStateToggle(toggleButton.SelectionController, true);
				Label label = new Label();
				label.TextProvider = Strings.KeyString("Settings/Saves/AutoSaveEvery");
				label.AutoSize.AutoWidthMode = AutoSizeMode.GrowOnly;
				layoutBox2.AddChild(label);
				TextEditField textEditField = new TextEditField();
				textEditField.Width = 50f;
				// The interval is shown in minutes, the same unit the edit handler parses.
				textEditField.Text = _autoSaveInterval.Minutes.ToString();
				textEditField.ToolTips.TextProvider = Strings.KeyString("Settings/Saves/AutoSaveEveryMinutesTip");
				// The unsigned decimal filter lets fractional minutes such as 2.5 be typed but no
				// sign.
				textEditField.TextEditController.CharFilter = new CharFilter(CharFilters.UnsignedDecimal);
				layoutBox2.AddChild(textEditField);
				textEditField.TextChanged += delegate
				{
					// If parsing fails, minutes is left at 0, so empty text becomes a zero
					// interval that the next line raises to the minimum. float.TryParse follows
					// the current culture's decimal separator.
					float.TryParse(textEditField.Text, out float minutes);
					Time autoSaveInterval = Time.FromMinutes(minutes);
					// Both values are cast to float for Mathx.Max and the result cast back to
					// Time, so the interval can never fall below Settings.MIN_AUTO_SAVE_INTERVAL;
					// a smaller typed value is stored as that minimum.
					_autoSaveInterval = (Time)Mathx.Max((float)autoSaveInterval, (float)Settings.MIN_AUTO_SAVE_INTERVAL);
				};
				// On losing focus, the text is replaced by the clamped interval. The field then
				// shows the value that will be applied rather than what was typed, for example the
				// minimum after the field was cleared.
				textEditField.FocusController.Defocused += delegate
				{
					textEditField.Text = _autoSaveInterval.Minutes.ToString();
				};
				Label label2 = new Label();
				label2.TextProvider = Strings.KeyString("Settings/Saves/AutoSaveEveryMinutes");
				label2.AutoSize.AutoWidthMode = AutoSizeMode.GrowOnly;
				layoutBox2.AddChild(label2);
				ToggleButton toggleButton2 = new ToggleButton();
				toggleButton2.TextProvider = Strings.KeyString("Settings/Saves/FtlAutoSave");
				toggleButton2.ToolTips.TextProvider = Strings.KeyString("Settings/Saves/FtlAutoSaveTip");
				toggleButton2.Height = 32f;
				toggleButton2.IsSelected = _ftlAutoSave;
				layoutBox.AddChild(toggleButton2);
				toggleButton2.SelectionChanged += delegate
				{
					_ftlAutoSave = toggleButton2.IsSelected;
				};
				LayoutBox layoutBox3 = new LayoutBox();
				layoutBox3.Height = 28f;
				layoutBox3.NineSlice.Flags = NineSliceFlags.None;
				layoutBox3.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
				layoutBox.AddChild(layoutBox3);
				Label label3 = new Label();
				label3.TextProvider = Strings.KeyString("Settings/Saves/AutoSavesToKeep1");
				label3.AutoSize.AutoWidthMode = AutoSizeMode.GrowOnly;
				layoutBox3.AddChild(label3);
				TextEditField textEditField2 = new TextEditField();
				textEditField2.Width = 50f;
				textEditField2.Text = _autoSavesToKeep.ToString();
				textEditField2.ToolTips.TextProvider = Strings.KeyString("Settings/Saves/AutoSavesToKeepTip");
				// Counts accept digits only, so no sign and no decimal point.
				textEditField2.TextEditController.CharFilter = new CharFilter(CharFilters.UnsignedInteger);
				layoutBox3.AddChild(textEditField2);
				textEditField2.TextChanged += delegate
				{
					// A failed parse leaves 0, which is then raised to 1. For example, "" gives 1,
					// "0" gives 1, "5" gives 5, and "99999999999" overflows int, fails to parse
					// and also gives 1.
					int.TryParse(textEditField2.Text, out int autoSaves);
					_autoSavesToKeep = Mathx.Max(autoSaves, 1);
				};
				// Rewrites the text to the stored count, so an empty or zero entry shows 1 once
				// focus leaves.
				textEditField2.FocusController.Defocused += delegate
				{
					textEditField2.Text = _autoSavesToKeep.ToString();
				};
				Label label4 = new Label();
				label4.TextProvider = Strings.KeyString("Settings/Saves/AutoSavesToKeep2");
				label4.AutoSize.AutoWidthMode = AutoSizeMode.GrowOnly;
				layoutBox3.AddChild(label4);
				LayoutBox layoutBox4 = new LayoutBox();
				layoutBox4.Height = 28f;
				layoutBox4.NineSlice.Flags = NineSliceFlags.None;
				layoutBox4.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
				layoutBox.AddChild(layoutBox4);
				Label label5 = new Label();
				label5.TextProvider = Strings.KeyString("Settings/Saves/QuickSavesToKeep1");
				label5.AutoSize.AutoWidthMode = AutoSizeMode.GrowOnly;
				layoutBox4.AddChild(label5);
				TextEditField textEditField3 = new TextEditField();
				textEditField3.Width = 50f;
				textEditField3.Text = _quickSavesToKeep.ToString();
				textEditField3.ToolTips.TextProvider = Strings.KeyString("Settings/Saves/QuickSavesToKeepTip");
				textEditField3.TextEditController.CharFilter = new CharFilter(CharFilters.UnsignedInteger);
				layoutBox4.AddChild(textEditField3);
				textEditField3.TextChanged += delegate
				{
					// Same rule as the auto-save count: an unparsable or zero entry is stored as
					// 1.
					int.TryParse(textEditField3.Text, out int quickSaves);
					_quickSavesToKeep = Mathx.Max(quickSaves, 1);
				};
				// Shows the clamped quick-save count after editing ends.
				textEditField3.FocusController.Defocused += delegate
				{
					textEditField3.Text = _quickSavesToKeep.ToString();
				};
				Label label6 = new Label();
				label6.TextProvider = Strings.KeyString("Settings/Saves/QuickSavesToKeep2");
				label6.AutoSize.AutoWidthMode = AutoSizeMode.GrowOnly;
				layoutBox4.AddChild(label6);
				// Second category box, holding the lost-ship option and its count.
				LayoutBox layoutBox5 = SettingsDialog.CreateCategoryBox(page, Strings.KeyString("Settings/Saves/SavedShipsLbl"));
				ToggleButton toggleButton3 = new ToggleButton();
				toggleButton3.TextProvider = Strings.KeyString("Settings/Saves/SaveLostShips");
				toggleButton3.ToolTips.TextProvider = Strings.KeyString("Settings/Saves/SaveLostShipsTip");
				toggleButton3.Height = 32f;
				toggleButton3.IsSelected = _saveLostShips;
				layoutBox5.AddChild(toggleButton3);
				toggleButton3.SelectionChanged += delegate
				{
					_saveLostShips = toggleButton3.IsSelected;
				};
				LayoutBox layoutBox6 = new LayoutBox();
				layoutBox6.Height = 28f;
				layoutBox6.NineSlice.Flags = NineSliceFlags.None;
				layoutBox6.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
				layoutBox5.AddChild(layoutBox6);
				Label label7 = new Label();
				label7.TextProvider = Strings.KeyString("Settings/Saves/LostShipsToKeep1");
				label7.AutoSize.AutoWidthMode = AutoSizeMode.GrowOnly;
				layoutBox6.AddChild(label7);
				TextEditField textEditField4 = new TextEditField();
				textEditField4.Width = 50f;
				textEditField4.Text = _lostShipsToKeep.ToString();
				textEditField4.ToolTips.TextProvider = Strings.KeyString("Settings/Saves/LostShipsToKeepTip");
				textEditField4.TextEditController.CharFilter = new CharFilter(CharFilters.UnsignedInteger);
				layoutBox6.AddChild(textEditField4);
				textEditField4.TextChanged += delegate
				{
					// Lost-ship count uses the same parse-and-clamp-to-1 rule.
					int.TryParse(textEditField4.Text, out int lostShips);
					_lostShipsToKeep = Mathx.Max(lostShips, 1);
				};
				// Restores the displayed count to the stored, clamped value.
				textEditField4.FocusController.Defocused += delegate
				{
					textEditField4.Text = _lostShipsToKeep.ToString();
				};
				Label label8 = new Label();
				label8.TextProvider = Strings.KeyString("Settings/Saves/LostShipsToKeep2");
				label8.AutoSize.AutoWidthMode = AutoSizeMode.GrowOnly;
				layoutBox6.AddChild(label8);
				// Runs last, once every row has been added to the page and to both category boxes.
				WidgetRules.AddChildrenLocationTweens(page.Children);
				WidgetRules.AddChildrenLocationTweens(layoutBox.Children);
				WidgetRules.AddChildrenLocationTweens(layoutBox5.Children);
			}
		}

		private partial class MultiplayerSettings : SettingsGroup
		{
			/// <summary>
			/// Ship colour mode is compared before it is assigned, because after the assignment the
			/// two would always be equal and the change could not be detected. The event fires with
			/// a null sender and EventArgs.Empty, and only when the value differs.
			/// </summary>
			public override void ApplySettings()
			{
				if (Settings.MPShipColorMode != _shipColorMode)
				{
					Settings.MPShipColorMode = _shipColorMode;
					MPShipColorModeChanged?.Invoke(null, EventArgs.Empty);
				}
				// The other three values are written every time and raise no notification.
				Settings.MPBlipColorMode = _blipColorMode;
				Settings.MPShowDamagePoints = _showDamagePoints;
				Settings.AllowP2PConnections = _allowP2P;
			}
		}
	}
}
