/*
 * The settings dialog's nested groups each copy current values from the static Settings into
 * private fields when constructed. Each group then fills a scroll page with toggle buttons and
 * drop lists whose change handlers write back into those fields. The painter and repair groups
 * copy the fields back into Settings in ApplySettings, so edits on a page touch only the group's
 * snapshot until then. Some toggles are linked to a controlling toggle, and each drop list is
 * bound to a fixed static list of values, falling back to Grab when the stored value has no item.
 */
using Halfling.Gui;
using System.Collections.Generic;
using Halfling.Gui.Components;
using Garvetix.Localization;
using Halfling.Input;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Dialogs;
using OpenTK;

namespace Garvetix.Menus
{
    /// <summary>
    /// Represents a dialogue which can be used to edit the game settings.
    /// </summary>
    partial class SettingsDialog : DialogBase
    {
        #region Setting Group Classes

        #region Designer settings
        private partial class DesignerSettings : SettingsGroup
        {
            #region Value fields
            /// <summary>
            /// These initializers read Settings once, when the group is constructed, so the page
            /// starts from the values current at that moment; later changes to Settings are not
            /// seen by an existing instance.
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
            /// <summary>
            /// Holds the tool the drop list shows; it changes only when the user picks an item, not
            /// when the list is first filled.
            /// </summary>
            private DefaultBuildTool _defaultBuildTool = Settings.DefaultBuildTool;
            #endregion

            #region AddSettingsGui method
            /// <summary>
            /// Called after this instance has been created. Adds GUI to the given page which is used
            /// to control this settings group.
            /// </summary>
            /// <param name="page">The GUI box which holds this group.</param>
            public override void CreateSettingsGui(ScrollBox page)
            {
                // Each toggle follows the same order: text and tooltip keys, a fixed row height of
                // 32, the initial state from the snapshot field, then adding it to the page. The
                // SelectionChanged handler is attached last, so setting IsSelected here does not
                // run it.
                ToggleButton buildAutoFocus = new ToggleButton();
                buildAutoFocus.TextProvider = Strings.KeyString("Settings/Designer/BuildAutoFocus");
                buildAutoFocus.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/BuildAutoFocusTip");
                buildAutoFocus.Height = 32;
                buildAutoFocus.IsSelected = _buildAutoFocus;
                page.AddChild(buildAutoFocus);
                // The handler captures the local button, so it reads the button's current state
                // each time it fires and keeps the field equal to what the page shows.
                buildAutoFocus.SelectionChanged += delegate { _buildAutoFocus = buildAutoFocus.IsSelected; };

                ToggleButton buildAutoRotate = new ToggleButton();
                buildAutoRotate.TextProvider = Strings.KeyString("Settings/Designer/BuildAutoRotate");
                buildAutoRotate.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/BuildAutoRotateTip");
                buildAutoRotate.Height = 32;
                buildAutoRotate.IsSelected = _buildAutoRotate;
                // Sets the auto-rotate button's starting active state from the auto-focus button's
                // state at build time. For example, if auto-focus starts deselected, auto-rotate
                // starts inactive even though its own saved value may be true.
                buildAutoRotate.SelfActive = buildAutoFocus.IsSelected;
                // Registers a SelectionStateToggle built on the auto-focus button's selection
                // controller, so later changes to auto-focus drive this button's state while the
                // page is open.
                buildAutoRotate.ComponentToggles[buildAutoRotate] = new SelectionStateToggle(buildAutoFocus.SelectionController);
                page.AddChild(buildAutoRotate);
                buildAutoRotate.SelectionChanged += delegate { _buildAutoRotate = buildAutoRotate.IsSelected; };

                ToggleButton buildAutoInteriors = new ToggleButton();
                buildAutoInteriors.TextProvider = Strings.KeyString("Settings/Designer/BuildAutoInterior");
                buildAutoInteriors.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/BuildAutoInteriorTip");
                buildAutoInteriors.Height = 32;
                buildAutoInteriors.IsSelected = _buildAutoInteriors;
                page.AddChild(buildAutoInteriors);
                buildAutoInteriors.SelectionChanged += delegate { _buildAutoInteriors = buildAutoInteriors.IsSelected; };

                ToggleButton buildAllowOverwrite = new ToggleButton();
                buildAllowOverwrite.TextProvider = Strings.KeyString("Settings/Designer/BuildAllowOverwrite");
                buildAllowOverwrite.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/BuildAllowOverwriteTip");
                buildAllowOverwrite.Height = 32;
                buildAllowOverwrite.IsSelected = _buildAllowOverwrite;
                page.AddChild(buildAllowOverwrite);
                buildAllowOverwrite.SelectionChanged += delegate { _buildAllowOverwrite = buildAllowOverwrite.IsSelected; };

                ToggleButton grabLeavesCorridors = new ToggleButton();
                grabLeavesCorridors.TextProvider = Strings.KeyString("Settings/Designer/GrabLeavesCorridors");
                grabLeavesCorridors.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/GrabLeavesCorridorsTip");
                grabLeavesCorridors.Height = 32;
                grabLeavesCorridors.IsSelected = _grabLeavesCorridors;
                page.AddChild(grabLeavesCorridors);
                grabLeavesCorridors.SelectionChanged += delegate { _grabLeavesCorridors = grabLeavesCorridors.IsSelected; };

                ToggleButton buildAutoDoors = new ToggleButton();
                buildAutoDoors.TextProvider = Strings.KeyString("Settings/Designer/BuildAutoDoors");
                buildAutoDoors.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/BuildAutoDoorsTip");
                buildAutoDoors.Height = 32;
                buildAutoDoors.IsSelected = _buildAutoDoors;
                page.AddChild(buildAutoDoors);
                buildAutoDoors.SelectionChanged += delegate { _buildAutoDoors = buildAutoDoors.IsSelected; };

                ToggleButton buildEnforceCrewAccess = new ToggleButton();
                buildEnforceCrewAccess.TextProvider = Strings.KeyString("Settings/Designer/BuildEnforceCrewAccess");
                buildEnforceCrewAccess.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/BuildEnforceCrewAccessTip");
                buildEnforceCrewAccess.Height = 32;
                buildEnforceCrewAccess.IsSelected = _buildEnforceCrewAccess;
                // Links the crew-access toggle to the auto-doors button's selection controller,
                // the same way auto-rotate is tied to auto-focus. No starting SelfActive is set
                // here, unlike auto-rotate.
                buildEnforceCrewAccess.ComponentToggles[buildEnforceCrewAccess] = new SelectionStateToggle(buildAutoDoors.SelectionController);
                page.AddChild(buildEnforceCrewAccess);
                buildEnforceCrewAccess.SelectionChanged += delegate { _buildEnforceCrewAccess = buildEnforceCrewAccess.IsSelected; };

                ToggleButton autoHireCrew = new ToggleButton();
                autoHireCrew.TextProvider = Strings.KeyString("Settings/Designer/AutoHireCrew");
                autoHireCrew.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/AutoHireCrewTip");
                autoHireCrew.Height = 32;
                autoHireCrew.IsSelected = _autoHireCrew;
                page.AddChild(autoHireCrew);
                autoHireCrew.SelectionChanged += delegate { _autoHireCrew = autoHireCrew.IsSelected; };

                ToggleButton blueprintAutoPause = new ToggleButton();
                blueprintAutoPause.TextProvider = Strings.KeyString("Settings/Designer/BlueprintAutoPause");
                blueprintAutoPause.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/BlueprintAutoPauseTip");
                blueprintAutoPause.Height = 32;
                blueprintAutoPause.IsSelected = _blueprintAutoPause;
                page.AddChild(blueprintAutoPause);
                blueprintAutoPause.SelectionChanged += delegate { _blueprintAutoPause = blueprintAutoPause.IsSelected; };

                // The drop list has no TextProvider of its own; its label comes from the labeled
                // box it is wrapped in below.
                DropList defaultBuildTool = new DropList();
                defaultBuildTool.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/DefaultBuildToolTip");
                // BindToData makes one ListItem for each entry of the static list through the
                // lambda, and the returned binder maps between items and tool values in both
                // directions.
                DataBinder<SelectableButton, DefaultBuildTool> defaultBuildToolBinding = defaultBuildTool.ListBox.Children.BindToData(
                    SELECTABLE_DEFAULT_BUILD_TOOLS, mode =>
                        {
                            ListItem item = new ListItem();
                            // Only Grab and Select are in the bound list, so these two cases cover
                            // every value this lambda receives and no default case is needed.
                            switch (mode)
                            {
                                case DefaultBuildTool.Grab:
                                    item.TextProvider = Strings.KeyString("Settings/Designer/BuildGrabTool");
                                    item.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/BuildGrabToolTip");
                                    break;

                                case DefaultBuildTool.Select:
                                    item.TextProvider = Strings.KeyString("Settings/Designer/BuildSelectTool");
                                    item.ToolTips.TextProvider = Strings.KeyString("Settings/Designer/BuildSelectToolTip");
                                    break;
                            }
                            return item;
                        });
                // Selects the item for the saved tool when one exists, else the Grab item. For
                // example, a saved value outside the two listed tools shows Grab. The field keeps
                // that saved value until the user picks an item, because the handler is attached
                // only after this assignment.
                defaultBuildTool.SelectedWidget = defaultBuildToolBinding.HasWidgetForData(_defaultBuildTool) ?
                    defaultBuildToolBinding.GetWidgetForData(_defaultBuildTool) : defaultBuildToolBinding.GetWidgetForData(DefaultBuildTool.Grab);
                // Puts the drop list into a box labelled with the default-tool text and adds that
                // box to the page, so the drop list is not a direct child of the page.
                WrapInLabeledBox(defaultBuildTool, page, Strings.KeyString("Settings/Designer/DefaultBuildTool"));
                // Each pick maps the newly selected widget back to its tool value through the
                // binder and stores it in the snapshot field.
                defaultBuildTool.ListBox.SelectionManager.WidgetSelected += delegate { _defaultBuildTool = defaultBuildToolBinding.GetDataForWidget(defaultBuildTool.SelectedWidget); };

                // Runs after every row, including the labeled box, has been added, so the location
                // tweens cover all of the page's children.
                WidgetRules.AddChildrenLocationTweens(page.Children);
            }

            #endregion

            /// <summary>
            /// The tools offered in the drop list, in display order; a saved value missing from
            /// this list has no widget, which is why CreateSettingsGui falls back to Grab.
            /// </summary>
            private static readonly List<DefaultBuildTool> SELECTABLE_DEFAULT_BUILD_TOOLS =
                new List<DefaultBuildTool>()
                {
                    DefaultBuildTool.Grab, DefaultBuildTool.Select
                };
        }

        #endregion

        #region Painter settings
        /// <summary>
        /// The painter's group of the dialog, with the same snapshot-and-apply pattern: fields
        /// start from Settings, the page's handlers edit them, and ApplySettings writes them back.
        /// </summary>
        private class PainterSettings : SettingsGroup
        {
            #region Value properties
            /// <summary>
            /// Snapshot of the four painter values taken at construction; until ApplySettings runs,
            /// toggle and drop-list changes stay here.
            /// </summary>
            private bool _paintAutoFocus = Settings.PaintAutoFocus;
            private bool _paintAutoRotate = Settings.PaintAutoRotate;
            private bool _paintAllowOverwrite = Settings.PaintAllowOverwrite;
            private DefaultDecalTool _defaultDecalTool = Settings.DefaultDecalTool;
            #endregion

            #region ApplySettings method
            /// <summary>
            /// Applies the settings specific to this group.
            /// </summary>
            public override void ApplySettings()
            {
                // Writes all four fields unconditionally, so values the user never touched are
                // written back with the values read at construction.
                Settings.PaintAutoFocus = _paintAutoFocus;
                Settings.PaintAutoRotate = _paintAutoRotate;
                Settings.PaintAllowOverwrite = _paintAllowOverwrite;
                Settings.DefaultDecalTool = _defaultDecalTool;
            }
            #endregion

            #region AddSettingsGui method
            /// <summary>
            /// Called after this instance has been created. Adds GUI to the given page which is used
            /// to control this settings group.
            /// </summary>
            /// <param name="page">The GUI box which holds this group.</param>
            public override void CreateSettingsGui(ScrollBox page)
            {
                ToggleButton paintAutoFocus = new ToggleButton();
                paintAutoFocus.TextProvider = Strings.KeyString("Settings/Painter/PaintAutoFocus");
                paintAutoFocus.ToolTips.TextProvider = Strings.KeyString("Settings/Painter/PaintAutoFocusTip");
                paintAutoFocus.Height = 32;
                paintAutoFocus.IsSelected = _paintAutoFocus;
                page.AddChild(paintAutoFocus);
                paintAutoFocus.SelectionChanged += delegate { _paintAutoFocus = paintAutoFocus.IsSelected; };

                ToggleButton paintAutoRotate = new ToggleButton();
                paintAutoRotate.TextProvider = Strings.KeyString("Settings/Painter/PaintAutoRotate");
                paintAutoRotate.ToolTips.TextProvider = Strings.KeyString("Settings/Painter/PaintAutoRotateTip");
                paintAutoRotate.Height = 32;
                paintAutoRotate.IsSelected = _paintAutoRotate;
                // Ties the auto-rotate toggle to the paint auto-focus button's selection
                // controller; unlike the designer page, no starting active state is copied from
                // auto-focus here.
                paintAutoRotate.ComponentToggles[paintAutoRotate] = new SelectionStateToggle(paintAutoFocus.SelectionController);
                page.AddChild(paintAutoRotate);
                paintAutoRotate.SelectionChanged += delegate { _paintAutoRotate = paintAutoRotate.IsSelected; };

                ToggleButton paintAllowOverwrite = new ToggleButton();
                paintAllowOverwrite.TextProvider = Strings.KeyString("Settings/Painter/PaintAllowOverwrite");
                paintAllowOverwrite.ToolTips.TextProvider = Strings.KeyString("Settings/Painter/PaintAllowOverwriteTip");
                paintAllowOverwrite.Height = 32;
                paintAllowOverwrite.IsSelected = _paintAllowOverwrite;
                page.AddChild(paintAllowOverwrite);
                paintAllowOverwrite.SelectionChanged += delegate { _paintAllowOverwrite = paintAllowOverwrite.IsSelected; };

                // Built like the designer's default-tool list, but bound to the decal tool values
                // and the painter text keys.
                DropList defaultDecalTool = new DropList();
                defaultDecalTool.ToolTips.TextProvider = Strings.KeyString("Settings/Painter/DefaultPaintToolTip");
                DataBinder<SelectableButton, DefaultDecalTool> defaultDecalToolBinding = defaultDecalTool.ListBox.Children.BindToData(
                    SELECTABLE_DEFAULT_DECAL_TOOLS, mode =>
                    {
                        ListItem item = new ListItem();
                        // Only Grab and Select are in the bound list, so each item gets its text
                        // and tooltip from one of these two cases.
                        switch (mode)
                        {
                            case DefaultDecalTool.Grab:
                                item.TextProvider = Strings.KeyString("Settings/Painter/PaintGrabTool");
                                item.ToolTips.TextProvider = Strings.KeyString("Settings/Painter/PaintGrabToolTip");
                                break;

                            case DefaultDecalTool.Select:
                                item.TextProvider = Strings.KeyString("Settings/Painter/PaintSelectTool");
                                item.ToolTips.TextProvider = Strings.KeyString("Settings/Painter/PaintSelectToolTip");
                                break;
                        }
                        return item;
                    });
                // Shows the saved decal tool if it has an item, otherwise the Grab item; the field
                // is left as saved until the user selects, since the handler below is attached
                // after this.
                defaultDecalTool.SelectedWidget = defaultDecalToolBinding.HasWidgetForData(_defaultDecalTool) ?
                    defaultDecalToolBinding.GetWidgetForData(_defaultDecalTool) : defaultDecalToolBinding.GetWidgetForData(DefaultDecalTool.Grab);
                WrapInLabeledBox(defaultDecalTool, page, Strings.KeyString("Settings/Painter/DefaultPaintTool"));
                // Converts the selected widget back to its decal tool through the binder on every
                // selection.
                defaultDecalTool.ListBox.SelectionManager.WidgetSelected += delegate { _defaultDecalTool = defaultDecalToolBinding.GetDataForWidget(defaultDecalTool.SelectedWidget); };

                // Called after the labeled box is added so every child of the painter page gets
                // location tweens.
                WidgetRules.AddChildrenLocationTweens(page.Children);
            }
            #endregion

            /// <summary>
            /// Values offered by the decal tool drop list, in display order; anything else saved
            /// falls back to Grab on the page.
            /// </summary>
            private static readonly List<DefaultDecalTool> SELECTABLE_DEFAULT_DECAL_TOOLS =
                new List<DefaultDecalTool>()
                {
                    DefaultDecalTool.Grab, DefaultDecalTool.Select
                };
        }
        #endregion

        #region Repair Station settings
        private partial class RepairSettings : SettingsGroup
        {
            #region ApplySettings method
            /// <summary>
            /// Applies the settings specific to this group.
            /// </summary>
            public override void ApplySettings()
            {
                // Copies the three repair values held by this group into Settings, overwriting
                // them whether or not they were changed on the page.
                Settings.RepairAutoFocus = _repairAutoFocus;
                Settings.RepairAutoRotate = _repairAutoRotate;
                Settings.RepairAutoDoors = _repairAutoDoors;
            }
            #endregion
        }
        #endregion

        #endregion
    }
}
