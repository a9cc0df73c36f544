/*
 * Holds a working copy of 22 designer-related values from the static Settings class, so the user
 * can edit them on a settings page without changing Settings until the edits are applied. The
 * fields copy Settings when the tab object is constructed. CreateSettingsGui builds four groups of
 * toggle buttons and drop lists, each starting from its field and writing back to that field when
 * the user changes it. HasChanges compares every field against Settings, and ApplySettings writes
 * all of them back. Adding a setting therefore needs a field, a comparison, an assignment and a
 * control, all kept in step.
 */
using Garvetix.Localization;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using System.Collections.Generic;

namespace Garvetix.Gui.SettingsConfig {
    /// <summary>
    /// Settings tab whose state is only the private copies below, plus two static lists of
    /// drop-list options; Settings itself is read by the field initializers and HasChanges and
    /// written only by ApplySettings.
    /// </summary>
    class DesignerSettingsTab : SettingsTab {
        /// <summary>
        /// Field initializers run once per instance, when the tab is constructed, so each field
        /// holds the value Settings had at that moment. Later edits to Settings made elsewhere are
        /// not picked up by an existing instance, but HasChanges will see them as differences.
        /// </summary>
        bool _showStatBars = Settings.ShowStatBars;
        bool _buildShowNearestPaths = Settings.BuildShowNearestPaths;
        bool _buildAutoRotate = Settings.BuildAutoRotate;
        bool _buildAutoInteriors = Settings.BuildAutoInteriors;
        bool _buildAllowOverwrite = Settings.BuildAllowOverwrite;
        bool _grabLeavesCorridors = Settings.GrabLeavesCorridors;
        bool _buildAutoDoors = Settings.BuildAutoDoors;
        bool _autoHireCrew = Settings.AutoHireCrew;
        bool _blueprintAutoPause = Settings.BlueprintAutoPause;
        bool _constructExitsBuild = Settings.ConstructExitsBuild;
        bool _showInvalidBlueprints = Settings.ShowInvalidBlueprints;
        bool _showAutoRemovedParts = Settings.ShowAutoRemovedParts;
        bool _partToolTipsDefaultToStats = Settings.PartToolTipsDefaultToStats;
        /// <summary>
        /// Default build tool choice; the GUI offers only the values listed in
        /// SELECTABLE_DEFAULT_BUILD_TOOLS.
        /// </summary>
        DefaultBuildTool _defaultBuildTool = Settings.DefaultBuildTool;
        /// <summary>
        /// Copied unclamped from Settings; the 1 to 3 range is enforced only when the drop list
        /// picks its starting item, not on this field.
        /// </summary>
        int _rowsOfParts = Settings.RowsOfParts;
        bool _paintAutoRotate = Settings.PaintAutoRotate;
        bool _paintAllowOverwrite = Settings.PaintAllowOverwrite;
        bool _showAutoRemovedDecals = Settings.ShowAutoRemovedDecals;
        /// <summary>
        /// Default decal tool choice; the GUI offers only the values listed in
        /// SELECTABLE_DEFAULT_DECAL_TOOLS.
        /// </summary>
        DefaultDecalTool _defaultDecalTool = Settings.DefaultDecalTool;
        bool _crewAutoRotate = Settings.CrewAutoRotate;
        bool _repairAutoRotate = Settings.RepairAutoRotate;
        bool _repairAutoDoors = Settings.RepairAutoDoors;

        /// <summary>
        /// Returns true as soon as one copy differs from its Settings value; the || chain
        /// short-circuits, so later comparisons are skipped once one differs. Toggling a button on
        /// and back off restores the original value, so the result goes back to false.
        /// </summary>
        public override bool HasChanges() {
            return
                Settings.ShowStatBars != _showStatBars ||
                Settings.BuildShowNearestPaths != _buildShowNearestPaths ||
                Settings.BuildAutoRotate != _buildAutoRotate ||
                Settings.BuildAutoInteriors != _buildAutoInteriors ||
                Settings.BuildAllowOverwrite != _buildAllowOverwrite ||
                Settings.GrabLeavesCorridors != _grabLeavesCorridors ||
                Settings.BuildAutoDoors != _buildAutoDoors ||
                Settings.AutoHireCrew != _autoHireCrew ||
                Settings.BlueprintAutoPause != _blueprintAutoPause ||
                Settings.ConstructExitsBuild != _constructExitsBuild ||
                Settings.ShowInvalidBlueprints != _showInvalidBlueprints ||
                Settings.ShowAutoRemovedParts != _showAutoRemovedParts ||
                Settings.PartToolTipsDefaultToStats != _partToolTipsDefaultToStats ||
                Settings.DefaultBuildTool != _defaultBuildTool ||
                Settings.RowsOfParts != _rowsOfParts ||
                Settings.PaintAutoRotate != _paintAutoRotate ||
                Settings.PaintAllowOverwrite != _paintAllowOverwrite ||
                Settings.ShowAutoRemovedDecals != _showAutoRemovedDecals ||
                Settings.DefaultDecalTool != _defaultDecalTool ||
                Settings.CrewAutoRotate != _crewAutoRotate ||
                Settings.RepairAutoRotate != _repairAutoRotate ||
                Settings.RepairAutoDoors != _repairAutoDoors;
        }

        /// <summary>
        /// Writes every field back unconditionally, unchanged values included, so after this call
        /// HasChanges returns false until Settings or a field changes again.
        /// </summary>
        public override void ApplySettings() {
            Settings.ShowStatBars = _showStatBars;
            Settings.BuildShowNearestPaths = _buildShowNearestPaths;
            Settings.BuildAutoRotate = _buildAutoRotate;
            Settings.BuildAutoInteriors = _buildAutoInteriors;
            Settings.BuildAllowOverwrite = _buildAllowOverwrite;
            Settings.GrabLeavesCorridors = _grabLeavesCorridors;
            Settings.BuildAutoDoors = _buildAutoDoors;
            Settings.AutoHireCrew = _autoHireCrew;
            Settings.BlueprintAutoPause = _blueprintAutoPause;
            Settings.ConstructExitsBuild = _constructExitsBuild;
            Settings.ShowInvalidBlueprints = _showInvalidBlueprints;
            Settings.ShowAutoRemovedParts = _showAutoRemovedParts;
            Settings.PartToolTipsDefaultToStats = _partToolTipsDefaultToStats;
            Settings.DefaultBuildTool = _defaultBuildTool;
            Settings.RowsOfParts = _rowsOfParts;
            Settings.PaintAutoRotate = _paintAutoRotate;
            Settings.PaintAllowOverwrite = _paintAllowOverwrite;
            Settings.ShowAutoRemovedDecals = _showAutoRemovedDecals;
            Settings.DefaultDecalTool = _defaultDecalTool;
            Settings.CrewAutoRotate = _crewAutoRotate;
            Settings.RepairAutoRotate = _repairAutoRotate;
            Settings.RepairAutoDoors = _repairAutoDoors;
        }

        /// <summary>
        /// Builds four category boxes on the page in a fixed order: build, paint, crew and repair.
        /// Each control reads its field for the starting state and writes the field on change, so
        /// control and field stay in step. Calling it again would add a second set of controls
        /// bound to the same fields.
        /// </summary>
        public override void CreateSettingsGui(ScrollBox page) {
            //
            // Build
            //
            var buildBlueprintsBox = CreateCategoryBox(page, Strings.KeyString("Settings/Designer/BuildLbl"));

            // IsSelected is set inside the initializer, before the SelectionChanged handler is
            // attached below, so setting the starting state cannot reach the handler.
            var showStatBars = new ToggleButton(ToggleButton.Style.DoubleJ) { 
                TextProvider = Strings.KeyString("Settings/Designer/ShowStatBars"), 
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/ShowStatBarsTip") },
                Height = 32,
                IsSelected = _showStatBars 
            };
            buildBlueprintsBox.AddChild(showStatBars);
            // The handler reads IsSelected from the captured button instead of using the event
            // arguments, so the field always matches what the button shows after any change.
            showStatBars.SelectionChanged += (_, _) => {
                _showStatBars = showStatBars.IsSelected;
            };

            // Every toggle in this box follows the same pattern: label and tooltip from localized
            // keys, height 32, starting state from its field, added to the build box, then a
            // handler that copies IsSelected into that field.
            var buildShowNearestPaths = new ToggleButton(ToggleButton.Style.DoubleJ) {
                TextProvider = Strings.KeyString("Settings/Designer/BuildShowNearestPaths"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/BuildShowNearestPathsTip") },
                Height = 32,
                IsSelected = _buildShowNearestPaths
            };
            buildBlueprintsBox.AddChild(buildShowNearestPaths);
            buildShowNearestPaths.SelectionChanged += (_, _) => {
                _buildShowNearestPaths = buildShowNearestPaths.IsSelected;
            };

            var buildAutoRotate = new ToggleButton(ToggleButton.Style.DoubleJ) {
                TextProvider = Strings.KeyString("Settings/Designer/BuildAutoRotate"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/BuildAutoRotateTip") },
                Height = 32,
                IsSelected = _buildAutoRotate
            };
            buildBlueprintsBox.AddChild(buildAutoRotate);
            buildAutoRotate.SelectionChanged += (_, _) => {
                _buildAutoRotate = buildAutoRotate.IsSelected;
            };

            // The localization keys here end in "BuildAutoInterior", without the trailing s, while
            // the field and Settings property use BuildAutoInteriors; the key must match the
            // string table as written.
            var buildAutoInteriors = new ToggleButton(ToggleButton.Style.DoubleJ) {
                TextProvider = Strings.KeyString("Settings/Designer/BuildAutoInterior"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/BuildAutoInteriorTip") },
                Height = 32,
                IsSelected = _buildAutoInteriors
            };
            buildBlueprintsBox.AddChild(buildAutoInteriors);
            buildAutoInteriors.SelectionChanged += (_, _) => {
                _buildAutoInteriors = buildAutoInteriors.IsSelected;
            };

            var buildAllowOverwrite = new ToggleButton(ToggleButton.Style.DoubleJ) {
                TextProvider = Strings.KeyString("Settings/Designer/BuildAllowOverwrite"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/BuildAllowOverwriteTip") },
                Height = 32,
                IsSelected = _buildAllowOverwrite
            };
            buildBlueprintsBox.AddChild(buildAllowOverwrite);
            buildAllowOverwrite.SelectionChanged += (_, _) => {
                _buildAllowOverwrite = buildAllowOverwrite.IsSelected;
            };

            var grabLeavesCorridors = new ToggleButton(ToggleButton.Style.DoubleJ) {
                TextProvider = Strings.KeyString("Settings/Designer/GrabLeavesCorridors"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/GrabLeavesCorridorsTip") },
                Height = 32,
                IsSelected = _grabLeavesCorridors
            };
            buildBlueprintsBox.AddChild(grabLeavesCorridors);
            grabLeavesCorridors.SelectionChanged += (_, _) => {
                _grabLeavesCorridors = grabLeavesCorridors.IsSelected;
            };

            var buildAutoDoors = new ToggleButton(ToggleButton.Style.DoubleJ) {
                TextProvider = Strings.KeyString("Settings/Designer/BuildAutoDoors"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/BuildAutoDoorsTip") },
                Height = 32,
                IsSelected = _buildAutoDoors
            };
            buildBlueprintsBox.AddChild(buildAutoDoors);
            buildAutoDoors.SelectionChanged += (_, _) => {
                _buildAutoDoors = buildAutoDoors.IsSelected;
            };

            var autoHireCrew = new ToggleButton(ToggleButton.Style.DoubleJ) {
                TextProvider = Strings.KeyString("Settings/Designer/AutoHireCrew"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/AutoHireCrewTip") },
                Height = 32,
                IsSelected = _autoHireCrew
            };
            buildBlueprintsBox.AddChild(autoHireCrew);
            autoHireCrew.SelectionChanged += (_, _) => {
                _autoHireCrew = autoHireCrew.IsSelected;
            };

            var blueprintAutoPause = new ToggleButton(ToggleButton.Style.DoubleJ) {
                TextProvider = Strings.KeyString("Settings/Designer/BlueprintAutoPause"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/BlueprintAutoPauseTip") },
                Height = 32,
                IsSelected = _blueprintAutoPause
            };
            buildBlueprintsBox.AddChild(blueprintAutoPause);
            blueprintAutoPause.SelectionChanged += (_, _) => {
                _blueprintAutoPause = blueprintAutoPause.IsSelected;
            };

            var constructExitsBuild = new ToggleButton(ToggleButton.Style.DoubleJ) {
                TextProvider = Strings.KeyString("Settings/Designer/ConstructExitsBuild"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/ConstructExitsBuildTip") },
                Height = 32,
                IsSelected = _constructExitsBuild
            };
            buildBlueprintsBox.AddChild(constructExitsBuild);
            constructExitsBuild.SelectionChanged += (_, _) => {
                _constructExitsBuild = constructExitsBuild.IsSelected;
            };

            var showInvalidBlueprints = new ToggleButton(ToggleButton.Style.DoubleJ) {
                TextProvider = Strings.KeyString("Settings/Designer/ShowInvalidBlueprints"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/ShowInvalidBlueprintsTip") },
                Height = 32,
                IsSelected = _showInvalidBlueprints
            };
            buildBlueprintsBox.AddChild(showInvalidBlueprints);
            showInvalidBlueprints.SelectionChanged += (_, _) => {
                _showInvalidBlueprints = showInvalidBlueprints.IsSelected;
            };

            var showAutoRemovedParts = new ToggleButton(ToggleButton.Style.DoubleJ) {
                TextProvider = Strings.KeyString("Settings/Designer/ShowAutoRemovedParts"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/ShowAutoRemovedPartsTip") },
                Height = 32,
                IsSelected = _showAutoRemovedParts
            };
            buildBlueprintsBox.AddChild(showAutoRemovedParts);
            showAutoRemovedParts.SelectionChanged += (_, _) => {
                _showAutoRemovedParts = showAutoRemovedParts.IsSelected;
            };

            // The local is named defaultToStats, but it is bound to the
            // _partToolTipsDefaultToStats field and the PartToolTipsDefaultToStats setting.
            var defaultToStats = new ToggleButton(ToggleButton.Style.DoubleJ) {
                TextProvider = Strings.KeyString("Settings/Designer/PartToolTipsDefaultToStats"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/PartToolTipsDefaultToStatsTip") },
                Height = 32,
                IsSelected = _partToolTipsDefaultToStats
            };
            buildBlueprintsBox.AddChild(defaultToStats);
            defaultToStats.SelectionChanged += (_, _) => {
                _partToolTipsDefaultToStats = defaultToStats.IsSelected;
            };

            // The drop list gets only a tooltip here; its visible label is added when it is
            // wrapped in a labeled box further down.
            var defaultBuildTool = new DropList() {
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/DefaultBuildToolTip") }
            };

            // BindToData calls the delegate once for each entry of SELECTABLE_DEFAULT_BUILD_TOOLS,
            // and the returned binder maps between enum values and the list items it created in
            // both directions, which the lines below rely on.
            DataBinder<SelectableButton, DefaultBuildTool> defaultBuildToolBinding = 
                defaultBuildTool.ListBox.Children.BindToData(SELECTABLE_DEFAULT_BUILD_TOOLS, delegate (DefaultBuildTool mode) {
                    // This ListItem shadows the outer defaultBuildTool drop-list variable only
                    // inside the delegate; it is the item returned for one enum value.
                    var defaultBuildTool = new ListItem();
                    // Only Grab and Select get text and a tooltip; any other value passed in would
                    // produce a ListItem with neither set.
                    switch (mode) {
                        case DefaultBuildTool.Grab:
                            defaultBuildTool.TextProvider = Strings.KeyString("Settings/Designer/BuildGrabTool");
                            defaultBuildTool.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/BuildGrabToolTip");
                            break;
                        case DefaultBuildTool.Select:
                            defaultBuildTool.TextProvider = Strings.KeyString("Settings/Designer/BuildSelectTool");
                            defaultBuildTool.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/BuildSelectToolTip");
                            break;
                    }
                    return defaultBuildTool;
                });

            // If the stored value has no item in the list, Grab is shown instead, but the field
            // keeps its stored value. For example, a value outside the two listed tools shows Grab
            // while HasChanges still reports no change, until the user picks an item.
            defaultBuildTool.SelectedWidget = defaultBuildToolBinding.HasWidgetForData(_defaultBuildTool) ? defaultBuildToolBinding.GetWidgetForData(_defaultBuildTool) : defaultBuildToolBinding.GetWidgetForData(DefaultBuildTool.Grab);
            // Wraps the drop list in a box labeled by the localized key; the 40 and 32 are passed
            // to WrapInLabeledBox as they stand.
            buildBlueprintsBox.AddChild(defaultBuildTool.WrapInLabeledBox(Strings.KeyString("Settings/Designer/DefaultBuildTool"), 40, 32));
            // Subscribed after the starting selection is assigned, so only later selections update
            // the field.
            defaultBuildTool.ListBox.SelectionManager.WidgetSelected += delegate {
                // Converts the newly selected item back to its enum value through the same binder
                // that created the items.
                _defaultBuildTool = defaultBuildToolBinding.GetDataForWidget(defaultBuildTool.SelectedWidget);
            };

            // Drop list for the rows-of-parts count, filled with plain numeric items rather than
            // through a data binder.
            var rowsOfParts = new DropList() {
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/RowsOfPartsTip") }
            };

            // Adds three items labeled "1", "2" and "3", so the item at index i stands for i + 1
            // rows.
            for (int numberOfRowsOption = 0; numberOfRowsOption < 3; numberOfRowsOption++) {
                var numberOfRows = new ListItem { Text = (numberOfRowsOption+1).ToString() };
                rowsOfParts.AddChild(numberOfRows);
            }
            // Clamps the stored count to 1..3 and subtracts one to get the item index. For
            // example, 0 becomes 1 and selects index 0 ("1"), and 5 becomes 3 and selects index 2
            // ("3"). The field itself keeps 0 or 5 until the user chooses an item.
            rowsOfParts.ListBox.Children[(Mathx.Clamp(_rowsOfParts, 1, 3)-1)].IsSelected = true;

            buildBlueprintsBox.AddChild(rowsOfParts.WrapInLabeledBox(Strings.KeyString("Settings/Designer/RowsOfParts"), 40, 32));
            rowsOfParts.ListBox.SelectionManager.WidgetSelected += delegate {
                // Turns the selected item's position back into a count: choosing "2", at index 1,
                // stores 2.
                _rowsOfParts = rowsOfParts.ListBox.Children.IndexOf(rowsOfParts.SelectedWidget) + 1;
            };

            //
            // Paint Blueprint
            //
            var paintBlueprintsBox = CreateCategoryBox(page, Strings.KeyString("Settings/Designer/PaintLbl"));

            // Paint section toggles use the same pattern as the build section but are added to the
            // paint box.
            var paintAutoRotate = new ToggleButton(ToggleButton.Style.DoubleJ) {
                TextProvider = Strings.KeyString("Settings/Designer/PaintAutoRotate"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/PaintAutoRotateTip") },
                Height = 32,
                IsSelected = _paintAutoRotate
            };
            paintBlueprintsBox.AddChild(paintAutoRotate);
            paintAutoRotate.SelectionChanged += (_, _) => {
                _paintAutoRotate = paintAutoRotate.IsSelected;
            };

            var paintAllowOverwrite = new ToggleButton(ToggleButton.Style.DoubleJ) {
                TextProvider = Strings.KeyString("Settings/Designer/PaintAllowOverwrite"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/PaintAllowOverwriteTip") },
                Height = 32,
                IsSelected = _paintAllowOverwrite
            };
            paintBlueprintsBox.AddChild(paintAllowOverwrite);
            paintAllowOverwrite.SelectionChanged += (_, _) => {
                _paintAllowOverwrite = paintAllowOverwrite.IsSelected;
            };

            var showAutoRemovedDecals = new ToggleButton(ToggleButton.Style.DoubleJ) {
                TextProvider = Strings.KeyString("Settings/Designer/ShowAutoRemovedDecals"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/ShowAutoRemovedDecalsTip") },
                Height = 32,
                IsSelected = _showAutoRemovedDecals
            };
            paintBlueprintsBox.AddChild(showAutoRemovedDecals);
            showAutoRemovedDecals.SelectionChanged += (_, _) => {
                _showAutoRemovedDecals = showAutoRemovedDecals.IsSelected;
            };

            // Drop list for the default decal tool, built the same way as the default build tool
            // list, using the decal enum and its own option list.
            var defaultDecalTool = new DropList() {
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/DefaultPaintToolTip") }
            };

            // The binder maps each DefaultDecalTool in SELECTABLE_DEFAULT_DECAL_TOOLS to the item
            // the delegate creates, and back again.
            DataBinder<SelectableButton, DefaultDecalTool> defaultDecalToolBinding =
                defaultDecalTool.ListBox.Children.BindToData(SELECTABLE_DEFAULT_DECAL_TOOLS, delegate (DefaultDecalTool mode) {
                    var defaultDecalTool = new ListItem();
                    // As with the build tools, only Grab and Select get text; any other value
                    // would produce an item with no text or tooltip.
                    switch (mode) {
                        case DefaultDecalTool.Grab:
                            defaultDecalTool.TextProvider = Strings.KeyString("Settings/Designer/PaintGrabTool");
                            defaultDecalTool.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/PaintGrabToolTip");
                            break;
                        case DefaultDecalTool.Select:
                            defaultDecalTool.TextProvider = Strings.KeyString("Settings/Designer/PaintSelectTool");
                            defaultDecalTool.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/PaintSelectToolTip");
                            break;
                    }
                    return defaultDecalTool;
                });

            // Falls back to showing Grab when the stored decal tool has no item, leaving
            // _defaultDecalTool unchanged until the user selects something.
            defaultDecalTool.SelectedWidget = defaultDecalToolBinding.HasWidgetForData(_defaultDecalTool) ? defaultDecalToolBinding.GetWidgetForData(_defaultDecalTool) : defaultDecalToolBinding.GetWidgetForData(DefaultDecalTool.Grab);
            paintBlueprintsBox.AddChild(defaultDecalTool.WrapInLabeledBox(Strings.KeyString("Settings/Designer/DefaultPaintTool"), 40, 32));
            // Attached after the starting selection is set, so only user choices update
            // _defaultDecalTool.
            defaultDecalTool.ListBox.SelectionManager.WidgetSelected += delegate {
                _defaultDecalTool = defaultDecalToolBinding.GetDataForWidget(defaultDecalTool.SelectedWidget);
            };

            //
            // Crew Blueprints
            //
            var crewBlueprintsBox = CreateCategoryBox(page, Strings.KeyString("Settings/Designer/CrewLbl"));

            // The crew box holds a single toggle for its one setting.
            var crewAutoRotate = new ToggleButton(ToggleButton.Style.DoubleJ) {
                TextProvider = Strings.KeyString("Settings/Designer/CrewAutoRotate"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/CrewAutoRotateTip") },
                Height = 32,
                IsSelected = _crewAutoRotate
            };
            crewBlueprintsBox.AddChild(crewAutoRotate);
            crewAutoRotate.SelectionChanged += (_, _) => {
                _crewAutoRotate = crewAutoRotate.IsSelected;
            };

            //
            // Repair Blueprints
            //
            var repairBlueprintsBox = CreateCategoryBox(page, Strings.KeyString("Settings/Designer/RepairLbl"));

            // The repair box holds two toggles, for the last two settings copied by this tab.
            var repairAutoRotate = new ToggleButton(ToggleButton.Style.DoubleJ) {
                TextProvider = Strings.KeyString("Settings/Designer/RepairAutoRotate"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/RepairAutoRotateTip") },
                Height = 32,
                IsSelected = _repairAutoRotate
            };
            repairBlueprintsBox.AddChild(repairAutoRotate);
            repairAutoRotate.SelectionChanged += (_, _) => {
                _repairAutoRotate = repairAutoRotate.IsSelected;
            };

            var repairAutoDoors = new ToggleButton(ToggleButton.Style.DoubleJ) {
                TextProvider = Strings.KeyString("Settings/Designer/RepairAutoDoors"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Designer/RepairAutoDoorsTip") },
                Height = 32,
                IsSelected = _repairAutoDoors
            };
            repairBlueprintsBox.AddChild(repairAutoDoors);
            repairAutoDoors.SelectionChanged += (_, _) => {
                _repairAutoDoors = repairAutoDoors.IsSelected;
            };

            // Called once every box and control has been added, for the page and for each of the
            // four boxes, so each call sees its container's full set of children.
            page.Children.AddChildrenLocationTweens();
            buildBlueprintsBox.Children.AddChildrenLocationTweens();
            paintBlueprintsBox.Children.AddChildrenLocationTweens();
            crewBlueprintsBox.Children.AddChildrenLocationTweens();
            repairBlueprintsBox.Children.AddChildrenLocationTweens();
        }
        /// <summary>
        /// Sets which build tools the drop list offers and in what order. A value added here also
        /// needs a case in the item delegate above, or its item has no text.
        /// </summary>
        private static readonly List<DefaultBuildTool> SELECTABLE_DEFAULT_BUILD_TOOLS = new() {
            DefaultBuildTool.Grab,
            DefaultBuildTool.Select
        };
        /// <summary>
        /// Sets which decal tools the drop list offers and in what order. A value added here needs
        /// a matching case in the decal item delegate to get text and a tooltip.
        /// </summary>
        private static readonly List<DefaultDecalTool> SELECTABLE_DEFAULT_DECAL_TOOLS = new() {
            DefaultDecalTool.Grab,
            DefaultDecalTool.Select
        };
    }
}
