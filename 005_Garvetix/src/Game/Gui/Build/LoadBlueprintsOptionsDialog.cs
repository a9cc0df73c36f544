/*
 * Shows a modal dialog that asks which optional parts of a blueprint to load: paint, crew roles
 * (with an add-or-replace choice), crew, resources, flight info and text info. Each control starts
 * from the matching value in Settings. Each allow flag decides whether its control is built at
 * all. A control that is not built leaves its field null, and its public property then reads
 * false. Okay writes the current choices back to Settings and pops the dialog. Cancel only sets
 * WasCanceled and pops it.
 */
using System;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics.RenderTrees;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;

namespace Garvetix.Game.Gui.Build;

internal class LoadBlueprintsOptionsDialog : DialogBase
{
    /// <summary>
    /// Each of these fields stays null when its allow flag was false, which is why every property
    /// and UpdateSettings checks it for null.
    /// </summary>
    private readonly ToggleButton _loadPaint;
    private readonly ToggleButton _loadRoles;
    private readonly DropList _addOrReplaceRoles;
    private readonly ToggleButton _loadCrew;
    private readonly ToggleButton _loadResources;
    private readonly ToggleButton _loadFlightInfo;
    private readonly ToggleButton _loadTextInfo;

    public bool WasCanceled { get; private set; }
    public bool LoadPaint => _loadPaint?.IsSelected ?? false;
    public bool LoadRoles => _loadRoles?.IsSelected ?? false;
    /// <summary>
    /// Reads the UserData of the selected list item, which is false for the add item and true for
    /// the replace item. It falls back to false when roles are not offered or no item is selected.
    /// </summary>
    public bool ReplaceExistingRoles => (bool?)_addOrReplaceRoles?.SelectedWidget?.UserData ?? false;
    public bool LoadCrew => _loadCrew?.IsSelected ?? false;
    public bool LoadResources => _loadResources?.IsSelected ?? false;
    public bool LoadFlightInfo => _loadFlightInfo?.IsSelected ?? false;
    public bool LoadTextInfo => _loadTextInfo?.IsSelected ?? false;

    public LoadBlueprintsOptionsDialog(ITextProvider message,
        bool allowLoadPaint = true, bool allowLoadRoles = true,
        bool allowLoadCrew = true, bool allowLoadResources = true,
        bool allowLoadText = true,
        bool allowLoadFlightInfo = true)
    {
        // X of -250 is half the 500 width, so with the centre anchor the box sits centred
        // horizontally. Its height grows with its contents.
        var dialog = new LayoutBox
        {
            AnchorRect = AnchorPresets.Center,
            X = -250,
            Width = 500,
            AutoSize = { AutoHeightMode = AutoSizeMode.GrowIfNeeded, Anchor = Vector2.Half },
            Children =
            {
                LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
                BorderPadding = new Borders(10),
                WidgetPadding = new Vector2(10)
            },
            RenderSettings = { PerformanceMode = RenderPerformanceMode.Optimized }
        };
        AddChild(dialog);

        var label = new Label
        {
            TextProvider = message,
            AutoSize = { AutoHeightMode = AutoSizeMode.GrowIfNeeded },
            TextRenderer = { XmlFormatting = true }
        };
        dialog.AddChild(label);

        dialog.AddChild(new MenuSeparator());

        if (allowLoadPaint)
        {
            _loadPaint = new(ToggleButton.Style.CheckBox)
            {
                TextProvider = Strings.KeyString("BuildBox/LoadBlueprintsAlsoPaint"),
                IsSelected = Settings.LoadBlueprintPaint
            };
            dialog.AddChild(_loadPaint);
        }

        if (allowLoadRoles)
        {
            // The checkbox fills this row, and the drop list is docked over its right half. The
            // row height matches a checkbox, so the row lines up with the plain checkbox rows.
            var rolesBox = new LayoutBox { NineSlice = { Flags = NineSliceFlags.None }, Height = ToggleButton.DefaultCheck.Height };
            dialog.AddChild(rolesBox);
            
            _loadRoles = new ToggleButton(ToggleButton.Style.CheckBox)
            {
                TextProvider = Strings.KeyString("BuildBox/LoadBlueprintsAlsoCrewRoles"),
                PercentileRect = new(0, 0, 100, 100),
                IsSelected = Settings.LoadBlueprintRoles
            };
            rolesBox.AddChild(_loadRoles);

            // The add/replace choice only matters when roles are loaded, so the list is active
            // only while the roles checkbox is ticked. The handler below keeps the two in step.
            _addOrReplaceRoles = new DropList
            {
                DockMode = DockMode.Right,
                PercentileWidth = 50,
                SelfActive = _loadRoles.IsSelected
            };
            _loadRoles.SelectionController.SelectionChanged += (_, _) =>
            {
                _addOrReplaceRoles.SelfActive = _loadRoles.IsSelected;
            };
            rolesBox.DockedChildren.Add(_addOrReplaceRoles);

            var addRoles = new ListItem
            {
                TextProvider = Strings.KeyString("CrewBox/PasteRolesAdd"),
                UserData = false
            };
            _addOrReplaceRoles.AddChild(addRoles);

            var replaceRoles = new ListItem
            {
                TextProvider = Strings.KeyString("CrewBox/PasteRolesReplace"),
                UserData = true
            };
            _addOrReplaceRoles.AddChild(replaceRoles);

            // Exactly one of the two items ends up selected, chosen by the stored setting.
            addRoles.IsSelected = !Settings.LoadBlueprintReplaceInsteadOfAdd;
            replaceRoles.IsSelected = Settings.LoadBlueprintReplaceInsteadOfAdd;
        }

        if (allowLoadCrew)
        {
            _loadCrew = new(ToggleButton.Style.CheckBox)
            {
                TextProvider = Strings.KeyString("BuildBox/LoadBlueprintsAlsoCrewAssignments"),
                IsSelected = Settings.LoadBlueprintCrew
            };
            dialog.AddChild(_loadCrew);
        }

        if (allowLoadResources)
        {
            _loadResources = new(ToggleButton.Style.CheckBox)
            {
                TextProvider = Strings.KeyString("BuildBox/LoadBlueprintsAlsoResourceAssignments"),
                IsSelected = Settings.LoadBlueprintResources
            };
            dialog.AddChild(_loadResources);
        }

        if (allowLoadFlightInfo)
        {
            _loadFlightInfo = new(ToggleButton.Style.CheckBox)
            {
                TextProvider = Strings.KeyString("BuildBox/LoadBlueprintsAlsoFlightInfo"),
                IsSelected = Settings.LoadBlueprintsFlightInfo
            };

            dialog.AddChild(_loadFlightInfo);
        }

        if (allowLoadText)
        {
            _loadTextInfo = new(ToggleButton.Style.CheckBox)
            {
                TextProvider = Strings.KeyString("BuildBox/LoadBlueprintsAlsoTextInfo"),
                IsSelected = Settings.LoadBlueprintTextInfo
            };
            dialog.AddChild(_loadTextInfo);
        }

        dialog.AddChild(new MenuSeparator());

        // The two buttons split the bar in halves. Right = -5 and Left = 5 leave a 10-unit gap
        // between them.
        var bar = new LayoutBox { Height = 50, NineSlice = { Flags = NineSliceFlags.None } };
        dialog.Children.Add(bar);
        
        var okayButton = new Button(WidgetRules.Instance.OkayButton)
        {
            PercentileRect = new(0, 0, 50, 100),
            Right = -5,
            TextProvider = Strings.KeyString("Misc/Okay"),
            Hotkey = Inputs.General.Confirm
        };
        okayButton.Clicked += OnOkayClicked;
        bar.AddChild(okayButton);

        var cancelButton = new Button
        {
            PercentileRect = new(50, 0, 50, 100),
            Left = 5,
            TextProvider = Strings.KeyString("Misc/Cancel"),
            Hotkey = Inputs.General.Cancel
        };
        cancelButton.Clicked += OnCancelClicked;
        bar.AddChild(cancelButton);

        // The tweens go on the whole dialog, while the blur goes only on the inner box.
        WidgetRules.AddDialogTweens(this);
        WidgetRules.AddBlur(dialog);
    }

    private void OnOkayClicked(object sender, EventArgs e)
    {
        // Settings change only on Okay, so a canceled dialog leaves the stored preferences as they
        // were.
        UpdateSettings();

        WasCanceled = false;
        App.Director.PopState(this);
    }

    private void OnCancelClicked(object sender, EventArgs e)
    {
        // The Load properties still report the checkbox states after Cancel, so a caller has to
        // check WasCanceled before acting on them.
        WasCanceled = true;
        App.Director.PopState(this);
    }

    /// <summary>
    /// Controls that were not built are skipped, so options hidden in this dialog keep their
    /// previously saved values.
    /// </summary>
    private void UpdateSettings()
    {
        if (_loadPaint != null) Settings.LoadBlueprintPaint = _loadPaint.IsSelected;
        if (_loadRoles != null) Settings.LoadBlueprintRoles = _loadRoles.IsSelected;
        // This is written whenever roles are offered, even if the roles checkbox is unticked. It
        // uses the same false fallback as ReplaceExistingRoles.
        if (_addOrReplaceRoles != null) Settings.LoadBlueprintReplaceInsteadOfAdd = (bool?)_addOrReplaceRoles.SelectedWidget?.UserData ?? false;
        if (_loadCrew != null) Settings.LoadBlueprintCrew = _loadCrew.IsSelected;
        if (_loadResources != null) Settings.LoadBlueprintResources = _loadResources.IsSelected;
        if (_loadFlightInfo != null) Settings.LoadBlueprintsFlightInfo = _loadFlightInfo.IsSelected;
        if (_loadTextInfo != null) Settings.LoadBlueprintTextInfo = _loadTextInfo.IsSelected;
    }
}
