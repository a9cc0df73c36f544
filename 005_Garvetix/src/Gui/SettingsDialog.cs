/*
 * Builds the settings dialog as a centred tab box with one tab per settings group and a row of
 * Okay, Cancel and Apply buttons. Each group object lives as long as the dialog, but its controls
 * are built only while its tab page is active and are cleared when the page deactivates. Okay
 * closes the dialog and then applies every group. Cancel reverts every group and then closes.
 * Apply applies while the dialog stays open, and reopens it on the same tab if the player reverted
 * a display change. Applying takes a snapshot of the display settings and offers a revert if they
 * changed, then offers a restart when any group asks for one.
 */
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Dialogs;
using Halfling.Logging;
using Halfling.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Garvetix.Gui
{
    /// <summary>
    /// The dialog that lets the player change settings.
    ///
    /// Changes to the display settings must be confirmed by the player, and
    /// settings that cannot be applied while running offer a restart.
    /// </summary>
    partial class SettingsDialog : DialogBase
    {
        /// <summary>
        /// Kept as a field so Apply can read the selected tab index, and so a freshly built dialog
        /// can have that tab selected before it is pushed.
        /// </summary>
        private readonly TabBox _tabBox;
        /// <summary>
        /// Holds the groups in the order their tabs were added. Cancel and ApplySettings walk it in
        /// that order, and it keeps each group's selections while that group's controls are torn
        /// down and rebuilt.
        /// </summary>
        private readonly List<SettingsGroup> _settingsGroups = new List<SettingsGroup>();

        /// <summary>
        /// Occurs when any of the control bindings are changed.
        /// </summary>
        public static event EventHandler<EventArgs> ControlBindingsChanged;

        /// <summary>
        /// Fires when the ship color mode for multiplayer ships is changed from the default.
        /// </summary>
        public static event EventHandler<EventArgs> MPShipColorModeChanged;

        /// <summary>
        /// Initializes this <see cref="SettingsDialog"/> instance.
        /// </summary>
        public SettingsDialog()
        {
            ToolTipLabel toolTipDisplay = new ToolTipLabel();
            AddDropTarget(toolTipDisplay);

            ToolTipDisplay = toolTipDisplay;

            _tabBox = new TabBox();
            _tabBox.AnchorRect = AnchorPresets.Center;
            // With the centre anchor, these edges give a 600 by 500 box centred on the screen.
            _tabBox.Rect = Rect.FromEdges(-300f, -250f, 300f, 250f);

            _tabBox.TabsListBox.DockMode = DockMode.DockLeft;
            _tabBox.TabsListBox.NineSlice.Flags = NineSliceFlags.Right | NineSliceFlags.Left;
            // The tab list grows to fit its widest tab label but never becomes narrower than 150.
            _tabBox.TabsListBox.AutoSize.AutoWidthMode = AutoSizeMode.WidgetGrow;
            _tabBox.TabsListBox.AutoSize.MinWidth = 150f;
            _tabBox.TabsListBox.Children.BorderPadding = new Borders(10f);
            _tabBox.TabsListBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

            AddChild(_tabBox);

            // The tab order is fixed by the order of these calls. OnApplyClicked relies on a new
            // dialog having the same order, because it restores the selected tab by index.
            AddSettingsGroup(_tabBox, Garvetix.Localization.Strings.KeyString("Settings/Graphics/TabName"), new GraphicsSettings());
            AddSettingsGroup(_tabBox, Garvetix.Localization.Strings.KeyString("Settings/Audio/TabName"), new AudioSettings());
            AddSettingsGroup(_tabBox, Garvetix.Localization.Strings.KeyString("Settings/Gameplay/TabName"), new GameplaySettings());
            AddSettingsGroup(_tabBox, Garvetix.Localization.Strings.KeyString("Settings/Camera/TabName"), new CameraSettings());
            AddSettingsGroup(_tabBox, Garvetix.Localization.Strings.KeyString("Settings/Designer/TabName"), new DesignerSettings());
            AddSettingsGroup(_tabBox, Garvetix.Localization.Strings.KeyString("Settings/Saves/TabName"), new SaveSettings());
            AddSettingsGroup(_tabBox, Garvetix.Localization.Strings.KeyString("Settings/Multiplayer/TabName"), new MultiplayerSettings());
            AddSettingsGroup(_tabBox, Garvetix.Localization.Strings.KeyString("Settings/Colors/TabName"), new ColorSettings());
            AddSettingsGroup(_tabBox, Garvetix.Localization.Strings.KeyString("Settings/Controls/TabName"), new ControlBindings());
            AddSettingsGroup(_tabBox, Garvetix.Localization.Strings.KeyString("Settings/Misc/TabName"), new MiscSettings());

            SimpleBox bottomButtonBox = new SimpleBox();
            bottomButtonBox.DockMode = DockMode.DockBottom;
            // This gives a height of 60 for the button strip.
            bottomButtonBox.Height = 100f - 40f;
            bottomButtonBox.NineSlice.Flags = NineSliceFlags.Right;
            bottomButtonBox.Children.BorderPadding = new Borders(10f);
            _tabBox.DockedChildren.Insert(0, bottomButtonBox);

            Button okayButton = new Button(WidgetRules.Instance.OkayButton);
            // The buttons are placed by percentage of the strip: Okay covers 0–25, Cancel 25–50
            // and Apply 75–100, so 50–75 stays empty. Okay's right edge moves in by 5 and Cancel's
            // left edge by 5, which leaves a 10-unit gap between them.
            okayButton.PercentileRect = new Rect(0f, 0f, 25f, 100f);
            okayButton.Right = -5f;
            okayButton.TextProvider = Garvetix.Localization.Strings.KeyString("Misc/Okay");
            okayButton.Clicked += OnOkayClicked;
            bottomButtonBox.AddChild(okayButton);

            Button cancelButton = new Button();
            cancelButton.PercentileRect = new Rect(25f, 0f, 25f, 100f);
            cancelButton.Left = 5f;
            cancelButton.TextProvider = Garvetix.Localization.Strings.KeyString("Misc/Cancel");
            cancelButton.Clicked += OnCancelClicked;
            bottomButtonBox.AddChild(cancelButton);

            Button applyButton = new Button();
            applyButton.PercentileRect = new Rect(75f, 0f, 25f, 100f);
            applyButton.Left = 5f;
            applyButton.TextProvider = Garvetix.Localization.Strings.KeyString("Misc/Apply");
            applyButton.Clicked += OnApplyClicked;
            bottomButtonBox.AddChild(applyButton);

            WidgetRules.AddDialogTweens(this);
        }

        /// <summary>
        /// Adds a settings group to the given tab box.
        /// </summary>
        /// <param name="tabBox">The tab box to add to.</param>
        /// <param name="tabText">The text to use for the tab.</param>
        /// <param name="group">The settings group to add.</param>
        void AddSettingsGroup(TabBox tabBox, ITextProvider tabText, SettingsGroup group)
        {
            ListItem tabButton;
            // AddTab returns the scrollable page that holds the group's controls and hands back
            // the tab's list item through the out parameter.
            ScrollBox tabPage = tabBox.AddTab(tabText, out tabButton, WidgetRules.Instance.LeftTabButton);

            // The same horizontal inset is set on every state renderer, so the label keeps its
            // position when the button changes between normal, highlighted, pressed, disabled and
            // selected.
            tabButton.StateNormalTextRenderer.Padding = new Borders(10f, 0f, 10f, 0f);
            tabButton.StateHighlightedTextRenderer.Padding = new Borders(10f, 0f, 10f, 0f);
            tabButton.StatePressedTextRenderer.Padding = new Borders(10f, 0f, 10f, 0f);
            tabButton.StateDisabledTextRenderer.Padding = new Borders(10f, 0f, 10f, 0f);
            tabButton.SelectedTextRenderer.Padding = new Borders(10f, 0f, 10f, 0f);
            
            tabPage.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            tabPage.DockedChildren.RemainderPadding = new Borders(8f);

            tabPage.Children.WidgetPadding = new Vector2D(10f, 10f);
            tabPage.Children.ClipPadding = new Borders(-10f);
            tabPage.Children.BorderPadding = new Borders(10f);
            tabPage.ScrollBarController.ShowVertical = ScrollBarShowMode.Automatic;

            // The group's controls are created each time the page starts rendering while it is
            // itself active, so only the visible tab holds any widgets.
            tabPage.RenderingActivated += (a, b) =>
            {
                if (tabPage.SelfActive)
                {
                    group.CreateSettingsGui(tabPage);
                    // After a rebuild, the clock's elapsed time for this frame is reset.
                    App.Clock.ResetThisFrameElapsedTime();
                }
            };

            tabPage.RenderingDeactivated += (a, b) =>
            {
                // Clearing on deactivation matters because the next activation calls
                // CreateSettingsGui again; without the clear, the controls would be duplicated.
                tabPage.Children.Clear();
                App.Clock.ResetThisFrameElapsedTime();
            };

            _settingsGroups.Add(group);
        }

        /// <summary>
        /// Represents a group of settings in the settings dialog.
        /// </summary>
        abstract class SettingsGroup
        {
            /// <summary>
            /// Gets a value indicating whether the settings in this group require a
            /// restart to apply.
            /// </summary>
            public virtual bool RequiresRestart => false;

            /// <summary>
            /// Creates the gui for the settings in this settings group.
            /// </summary>
            /// <param name="page">The page to add the gui to.</param>
            public abstract void CreateSettingsGui(ScrollBox page);

            /// <summary>
            /// Reverts any changes to the settings in the game stemming from what
            /// has been selected in this settings group.
            ///
            /// This is normally called when the player cancels their changes to the
            /// settings by pressing the [Cancel] button.
            /// </summary>
            public virtual void RevertSettings()
            {
            }

            /// <summary>
            /// Applies the selected settings to the game.
            /// </summary>
            public abstract void ApplySettings();
        }
        
        /// <summary>
        /// Returns a root box that holds a category toggle button with a content box under it. The
        /// content box and the button are handed back through out parameters so the caller can fill
        /// the box. The expanded argument sets the button's initial selection.
        /// </summary>
        static Widget CreateToggledCategory(ITextProvider name, bool expanded, out LayoutBox box, out ToggleButton btn)
        {
            LayoutBox rootBox = new LayoutBox();
            rootBox.NineSlice.Flags = NineSliceFlags.None;
            rootBox.AutoSize.AutoHeightMode = AutoSizeMode.WidgetGrow;
            rootBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            rootBox.Children.WidgetPadding = new Vector2D(10f, 10f);

            btn = new ToggleButton(WidgetRules.Instance.CategoryButton);
            btn.TextProvider = name;
            btn.IsSelected = expanded;
            rootBox.AddChild(btn);

            box = new LayoutBox(WidgetRules.Instance.CategoryBox);
            box.NineSlice.Flags = NineSliceFlags.None;
            box.AutoSize.AutoHeightMode = AutoSizeMode.WidgetGrow;
            box.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            box.Children.WidgetPadding = new Vector2D(10f, 10f);
            rootBox.AddChild(box);

            // Ties the content box to the button's selection state, so selecting or deselecting
            // the button toggles the box.
            btn.ComponentToggles[box] = new SelectionStateToggle(btn.SelectionController, true);

            return rootBox;
        }

        /// <summary>
        /// Adds a padded container to the parent and places an expanded toggled category in it with
        /// larger header text. It returns the inner content box where the caller adds its settings
        /// widgets.
        /// </summary>
        static LayoutBox CreateCategoryBox(LayoutBox<Widget,Widget> parent, ITextProvider name)
        {
            LayoutBox rootBox = new LayoutBox();
            rootBox.AutoSize.AutoHeightMode = AutoSizeMode.WidgetGrow;
            rootBox.Children.BorderPadding = new Borders(10f);
            rootBox.Children.WidgetPadding = new Vector2D(10f, 10f);
            rootBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            parent.AddChild(rootBox);

            LayoutBox box;
            ToggleButton btn;
            rootBox.AddChild(CreateToggledCategory(name, true, out box, out btn));

            btn.StateNormalTextRenderer.FontSize = 20;
            btn.StateHighlightedTextRenderer.FontSize = 20;
            btn.StatePressedTextRenderer.FontSize = 20;
            btn.StateDisabledTextRenderer.FontSize = 20;

            return box;
        }

        /// <summary>
        /// The dialog is popped before applying, so any revert or restart prompt that ApplySettings
        /// shows appears with the dialog already gone. The reload flag it returns is discarded
        /// because there is no dialog left to reopen.
        /// </summary>
        async void OnOkayClicked(object sender, EventArgs e)
        {
            App.Director.PopState(this);
            await ApplySettings();
        }

        /// <summary>
        /// Each group gets a chance to undo changes it made live before the dialog closes. For
        /// graphics, this reloads the language recorded at construction or at the last apply.
        /// </summary>
        void OnCancelClicked(object sender, EventArgs e)
        {
            foreach (SettingsGroup group in _settingsGroups)
            {
                group.RevertSettings();
            }
            App.Director.PopState(this);
        }

        /// <summary>
        /// Unlike Okay, this keeps the dialog open. It rebuilds the dialog only when the display
        /// revert dialog reports that the player reverted.
        /// </summary>
        async void OnApplyClicked(object sender, EventArgs e)
        {
            bool needsReload = await ApplySettings();
            if (needsReload)
            {
                // Reopen the dialog on the same tab so it reflects the reverted settings.
                int selectedTab = _tabBox.TabsListBox.Children.IndexOf(_tabBox.TabsListBox.SelectedWidget);
                App.Director.PopState(this);
                SettingsDialog newDialog = new SettingsDialog();
                // Indexes the new dialog's tab list with the old index, which works because the
                // constructor adds the same tabs in the same order.
                newDialog._tabBox.TabsListBox.SelectedWidget = newDialog._tabBox.TabsListBox.Children[selectedTab];
                App.Director.PushState(newDialog, default(PopTaskMode));
            }
        }

        /// <summary>
        /// Applies the settings of all groups to the game.
        /// </summary>
        /// <returns>True if the display settings were reverted by the player.</returns>
        async Task<bool> ApplySettings()
        {
            // The snapshot is taken before any group applies, so DiffersFromCurrent can detect a
            // display change made by the groups below.
            DisplayRevertDialog.Settings oldDisplaySettings = DisplayRevertDialog.Settings.FromCurrent();
            // This must be evaluated before the groups apply. GraphicsSettings compares its
            // selection with Settings.UncompressedTextures, which its ApplySettings then
            // overwrites. For example, with the stored value false and true selected, the check is
            // true here but would be false after applying.
            bool requiresRestart = _settingsGroups.Any(sg => sg.RequiresRestart);

            foreach (SettingsGroup group in _settingsGroups)
            {
                group.ApplySettings();
            }

            Logger.Log("Settings changed:");
            Settings.WriteSettingsToLog("\t");

            bool needsReload = false;
            if (oldDisplaySettings.DiffersFromCurrent())
            {
                DisplayRevertDialog revertDialog = new DisplayRevertDialog(oldDisplaySettings);
                // Awaiting the push waits until the revert dialog is closed, so WasReverted is
                // read only after the player has answered.
                await App.Director.PushState(revertDialog, default(PopTaskMode));
                needsReload = revertDialog.WasReverted;
            }

            // The restart prompt comes after the display prompt, so both can appear in turn on a
            // single apply.
            if (requiresRestart)
            {
                TwoButtonDialog.DialogResponse response = await TwoButtonDialog.Show(Garvetix.Localization.Strings.GetText("Settings/RestartRequired"), Garvetix.Localization.Strings.GetText("Settings/RestartNow"), Garvetix.Localization.Strings.GetText("Settings/RestartLater"));
                // Button1 corresponds to the first button text passed in, the "restart now"
                // string.
                if (response == TwoButtonDialog.DialogResponse.Button1)
                {
                    GameApp.RestartApp(Array.Empty<string>());
                }
            }

            // Only the display revert result is returned. Choosing to restart later does not count
            // as a reload.
            return needsReload;
        }

        //------------------------------------------------------------------------------------------
        // Graphics settings
        //------------------------------------------------------------------------------------------

        partial class GraphicsSettings : SettingsGroup
        {
            private const float MIN_FPS_LIMIT = 30f;
            private const float DEFAULT_FPS_LIMIT = 100f;

            /// <summary>
            /// True when the selected texture option differs from the stored setting, which makes
            /// this the only graphics change shown here that triggers the restart prompt.
            /// </summary>
            public override bool RequiresRestart => !(_uncompressedTextures == Settings.UncompressedTextures);

            public override void ApplySettings()
            {
                App.Window.WindowMode = _windowMode;
                App.Window.MonitorIndex = _monitorIndex;
                App.Window.FullScreenMode = _fullscreenMode;
                App.Window.VSync = _vsyncMode;

                Settings.DpiScaleMode = _dpiScaleMode;
                Settings.LockCursor = _lockCursor;
                // A limit of 0 is written whenever the limit toggle is off, whatever value was
                // selected. For example, with the toggle off and 100 selected, the window receives
                // 0.
                App.Window.FpsLimit = _fpsLimitEnabled ? _fpsLimitValue : 0.0f;

                Settings.AnimateBackgrounds = _animateBackgrounds;
                Settings.FancyParticles = _fancyParticles;

                Settings.UncompressedTextures = _uncompressedTextures;

                Settings.BackgroundGrid = _backgroundGrid;
                Settings.ScreenShake = _screenShake;

                // The current language becomes the revert point, so a Cancel after this apply
                // restores the language in effect now rather than the one that was active when the
                // dialog opened.
                _originalLang = Strings.CurrentLanguage;
            }

            public override void RevertSettings()
            {
                // Restores the language recorded as the revert point, undoing any language that
                // was loaded while the player made selections.
                Strings.LoadLanguage(_originalLang);
            }
        }
    }
}
