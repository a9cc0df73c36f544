/*
 * Edits the save-related settings through private copies: the field initializers read Settings
 * once when the tab is built, the controls change only those copies, and ApplySettings writes them
 * all back. HasChanges compares every copy with Settings, so the caller can tell whether applying
 * would change anything. CreateSettingsGui builds two category boxes. Each toggle's
 * SelectionChanged and each number field's TextChanged updates its copy, clamping it as the user
 * types, and each field's Defocused rewrites the text from the clamped copy. Until ApplySettings
 * runs, Settings itself is untouched.
 */
using System;
using Garvetix.Localization;
using Halfling;
using Halfling.Events;
using Halfling.Gui;
using Halfling.Gui.Components.Toggles;
using Halfling.Input;
using Halfling.Timing;

namespace Garvetix.Gui.SettingsConfig;

internal class SavesSettingsTab : SettingsTab
{
	/// <summary>
	/// Later changes made to Settings elsewhere are not seen by these copies, because field
	/// initializers run only when the tab is constructed.
	/// </summary>
	private bool _autoSave = Settings.AutoSave;

	private Time _autoSaveInterval = Settings.AutoSaveInterval;

	private bool _ftlAutoSave = Settings.FtlAutoSave;

	private int _autoSavesToKeep = Settings.AutoSavesToKeep;

	private int _quickSavesToKeep = Settings.QuickSavesToKeep;

	private bool _saveLostShips = Settings.SaveLostShips;

	private int _lostShipsToKeep = Settings.LostShipsTokeep;

	public override bool HasChanges()
	{
		// Any of the first six differing returns true at once; when all six match, the lost-ships
		// count alone decides the result.
		if (Settings.AutoSave == _autoSave && Settings.AutoSaveInterval == _autoSaveInterval && Settings.FtlAutoSave == _ftlAutoSave && Settings.AutoSavesToKeep == _autoSavesToKeep && Settings.QuickSavesToKeep == _quickSavesToKeep && Settings.SaveLostShips == _saveLostShips)
		{
			return Settings.LostShipsTokeep != _lostShipsToKeep;
		}
		return true;
	}

	public override void ApplySettings()
	{
		// No validation happens here. Clamping is done only in the text handlers, so a copy that
		// was never edited is written back exactly as it was read.
		Settings.AutoSave = _autoSave;
		Settings.AutoSaveInterval = _autoSaveInterval;
		Settings.FtlAutoSave = _ftlAutoSave;
		Settings.AutoSavesToKeep = _autoSavesToKeep;
		Settings.QuickSavesToKeep = _quickSavesToKeep;
		Settings.SaveLostShips = _saveLostShips;
		Settings.LostShipsTokeep = _lostShipsToKeep;
	}

	public override void CreateSettingsGui(ScrollBox page)
	{
		Label warningLabel = new Label();
		warningLabel.AutoSize.AutoHeightMode = AutoSizeMode.Fit;
		warningLabel.TextProvider = Strings.KeyString("Settings/Saves/Warning");
		warningLabel.TextRenderer.XmlFormatting = true;
		warningLabel.TextRenderer.FontSize = 14;
		warningLabel.TextRenderer.HAlignment = default;
		page.AddChild(warningLabel);

		LayoutBox savedGamesBox = CreateCategoryBox(page, Strings.KeyString("Settings/Saves/SavedGamesLbl"));

		ToggleButton autoSaveButton = new ToggleButton();
		autoSaveButton.TextProvider = Strings.KeyString("Settings/Saves/AutoSave");
		autoSaveButton.ToolTips.TextProvider = Strings.KeyString("Settings/Saves/AutoSaveTip");
		autoSaveButton.Height = 32f;
		autoSaveButton.IsSelected = _autoSave;
		savedGamesBox.AddChild(autoSaveButton);
		autoSaveButton.SelectionChanged += delegate
		{
			_autoSave = autoSaveButton.IsSelected;
		};

		LayoutBox autoSaveRow = CreateRow();
		// The 32-pixel left border indents the interval row beneath its toggle.
		autoSaveRow.Children.BorderPadding = new Borders(32f, 0f, 0f, 0f);
		savedGamesBox.AddChild(autoSaveRow);
		// Ties the interval row to the auto-save toggle's selection controller, so the row follows
		// whether auto-save is selected.
		autoSaveButton.ComponentToggles[autoSaveRow] = new SelectionStateToggle(autoSaveButton.SelectionController, true);
		autoSaveRow.AddChild(CreateLabel("Settings/Saves/AutoSaveEvery"));

		// The field shows minutes while the copy holds a Time. UnsignedDecimal lets fractional
		// minutes such as 2.5 be typed.
		TextEditField autoSaveIntervalField = CreateNumberField(_autoSaveInterval.Minutes.ToString(), "Settings/Saves/AutoSaveEveryMinutesTip", CharFilters.UnsignedDecimal);
		autoSaveRow.AddChild(autoSaveIntervalField);
		autoSaveIntervalField.TextChanged += delegate(object sender, ValueChangedEventArgs<string> args)
		{
			// An empty or unparsable field leaves minutes at 0, and TryParse's result is ignored, so
			// bad text falls through to the clamp below instead of keeping the previous interval.
			float.TryParse(autoSaveIntervalField.Text, out float minutes);
			Time interval = Time.FromMinutes(minutes);
			// The comparison is made on float values and the larger one is cast back to Time. For
			// example, typing "0" gives an interval of zero, which is raised to
			// MIN_AUTO_SAVE_INTERVAL.
			_autoSaveInterval = (Time)Mathx.Max((float)interval, (float)Settings.MIN_AUTO_SAVE_INTERVAL);
		};
		// On losing focus, the text is replaced by the stored value, so a blank or too-small entry
		// visibly turns into the minimum that will be saved.
		autoSaveIntervalField.FocusController.Defocused += delegate
		{
			autoSaveIntervalField.Text = _autoSaveInterval.Minutes.ToString();
		};
		autoSaveRow.AddChild(CreateLabel("Settings/Saves/AutoSaveEveryMinutes"));

		ToggleButton ftlAutoSaveButton = new ToggleButton();
		ftlAutoSaveButton.TextProvider = Strings.KeyString("Settings/Saves/FtlAutoSave");
		ftlAutoSaveButton.ToolTips.TextProvider = Strings.KeyString("Settings/Saves/FtlAutoSaveTip");
		ftlAutoSaveButton.Height = 32f;
		ftlAutoSaveButton.IsSelected = _ftlAutoSave;
		savedGamesBox.AddChild(ftlAutoSaveButton);
		ftlAutoSaveButton.SelectionChanged += delegate
		{
			_ftlAutoSave = ftlAutoSaveButton.IsSelected;
		};

		LayoutBox autoSavesToKeepRow = CreateRow();
		savedGamesBox.AddChild(autoSavesToKeepRow);
		autoSavesToKeepRow.AddChild(CreateLabel("Settings/Saves/AutoSavesToKeep1"));

		TextEditField autoSavesToKeepField = CreateNumberField(_autoSavesToKeep.ToString(), "Settings/Saves/AutoSavesToKeepTip", CharFilters.UnsignedInteger);
		autoSavesToKeepRow.AddChild(autoSavesToKeepField);
		autoSavesToKeepField.TextChanged += delegate(object sender, ValueChangedEventArgs<string> args)
		{
			// Empty text, or digits too large for an int, fail to parse and leave count at 0. Max
			// then stores 1, so "0", "" and "99999999999" all become 1, while "7" stays 7.
			int.TryParse(autoSavesToKeepField.Text, out int count);
			_autoSavesToKeep = Mathx.Max(count, 1);
		};
		autoSavesToKeepField.FocusController.Defocused += delegate
		{
			// Shows the clamped count once editing ends, for example turning an emptied field back
			// into "1".
			autoSavesToKeepField.Text = _autoSavesToKeep.ToString();
		};
		autoSavesToKeepRow.AddChild(CreateLabel("Settings/Saves/AutoSavesToKeep2"));

		LayoutBox quickSavesToKeepRow = CreateRow();
		savedGamesBox.AddChild(quickSavesToKeepRow);
		quickSavesToKeepRow.AddChild(CreateLabel("Settings/Saves/QuickSavesToKeep1"));

		TextEditField quickSavesToKeepField = CreateNumberField(_quickSavesToKeep.ToString(), "Settings/Saves/QuickSavesToKeepTip", CharFilters.UnsignedInteger);
		quickSavesToKeepRow.AddChild(quickSavesToKeepField);
		quickSavesToKeepField.TextChanged += delegate(object sender, ValueChangedEventArgs<string> args)
		{
			// Same parse-and-clamp rule as the auto-save count: the stored value is never below 1.
			int.TryParse(quickSavesToKeepField.Text, out int count);
			_quickSavesToKeep = Mathx.Max(count, 1);
		};
		quickSavesToKeepField.FocusController.Defocused += delegate
		{
			// Rewrites the field from the clamped copy, mirroring the other count fields.
			quickSavesToKeepField.Text = _quickSavesToKeep.ToString();
		};
		quickSavesToKeepRow.AddChild(CreateLabel("Settings/Saves/QuickSavesToKeep2"));

		LayoutBox savedShipsBox = CreateCategoryBox(page, Strings.KeyString("Settings/Saves/SavedShipsLbl"));

		ToggleButton saveLostShipsButton = new ToggleButton();
		saveLostShipsButton.TextProvider = Strings.KeyString("Settings/Saves/SaveLostShips");
		saveLostShipsButton.ToolTips.TextProvider = Strings.KeyString("Settings/Saves/SaveLostShipsTip");
		saveLostShipsButton.Height = 32f;
		saveLostShipsButton.IsSelected = _saveLostShips;
		savedShipsBox.AddChild(saveLostShipsButton);
		saveLostShipsButton.SelectionChanged += delegate
		{
			_saveLostShips = saveLostShipsButton.IsSelected;
		};

		LayoutBox lostShipsToKeepRow = CreateRow();
		savedShipsBox.AddChild(lostShipsToKeepRow);
		lostShipsToKeepRow.AddChild(CreateLabel("Settings/Saves/LostShipsToKeep1"));

		TextEditField lostShipsToKeepField = CreateNumberField(_lostShipsToKeep.ToString(), "Settings/Saves/LostShipsToKeepTip", CharFilters.UnsignedInteger);
		lostShipsToKeepRow.AddChild(lostShipsToKeepField);
		lostShipsToKeepField.TextChanged += delegate(object sender, ValueChangedEventArgs<string> args)
		{
			// A failed or zero parse is stored as 1 lost ship to keep.
			int.TryParse(lostShipsToKeepField.Text, out int count);
			_lostShipsToKeep = Mathx.Max(count, 1);
		};
		lostShipsToKeepField.FocusController.Defocused += delegate
		{
			lostShipsToKeepField.Text = _lostShipsToKeep.ToString();
		};
		lostShipsToKeepRow.AddChild(CreateLabel("Settings/Saves/LostShipsToKeep2"));

		// Added only after every child exists, for the page and for each category box's children.
		WidgetRules.AddChildrenLocationTweens<Widget>(page.Children);
		WidgetRules.AddChildrenLocationTweens<Widget>(savedGamesBox.Children);
		WidgetRules.AddChildrenLocationTweens<Widget>(savedShipsBox.Children);
	}

	/// <summary>
	/// Rows use a fixed 28-pixel height and lay out their children left to right, so label, field
	/// and trailing label share one line.
	/// </summary>
	private static LayoutBox CreateRow()
	{
		LayoutBox row = new LayoutBox();
		row.Height = 28f;
		row.NineSlice.Flags = default;
		row.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
		return row;
	}

	/// <summary>
	/// Width fits the localized text, so labels of different lengths do not leave gaps in a row.
	/// </summary>
	private static Label CreateLabel(string key)
	{
		Label label = new Label();
		label.TextProvider = Strings.KeyString(key);
		label.AutoSize.AutoWidthMode = AutoSizeMode.Fit;
		return label;
	}

	/// <summary>
	/// The fixed 50-pixel width holds a few digits. The filter is wrapped in a new CharFilter for
	/// this field's controller, so the handlers only ever see filtered characters, though the text
	/// can still be empty.
	/// </summary>
	private static TextEditField CreateNumberField(string text, string toolTipKey, CharFilter filter)
	{
		TextEditField field = new TextEditField();
		field.Width = 50f;
		field.Text = text;
		field.ToolTips.TextProvider = Strings.KeyString(toolTipKey);
		field.TextEditController.CharFilter = new CharFilter(filter);
		return field;
	}
}
