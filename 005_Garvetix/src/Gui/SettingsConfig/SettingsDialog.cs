/*
 * Builds the modal settings screen: a tab list on the left with one page per SettingsTab, and a
 * bottom strip of Okay, Cancel and Apply buttons. A tab's widgets exist only while its page
 * renders and are dropped when it stops, so setting values must live in the SettingsTab objects.
 * Okay and Apply push every tab's values through ApplySettings, which may show a display revert
 * prompt and a restart prompt; Cancel reverts every tab. When Apply ends with reverted display
 * settings, the dialog closes and reopens a fresh copy on the same tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Garvetix.Localization;
using Garvetix.Input;
using Halfling;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Logging;
using Halfling.Serialization;

namespace Garvetix.Gui.SettingsConfig
{
    /// <summary>
    /// The main settings dialog
    /// </summary>
    class SettingsDialog : DialogBase
    {
        readonly TabBox _tabBox;
        readonly Button _applyBtn;

        /// <summary>
        /// Tabs in the order they were added, which matches the tab list order; Okay, Apply and
        /// Cancel walk all of them.
        /// </summary>
        readonly List<SettingsTab> _settingsGroups = new();
        /// <summary>
        /// The tab whose page was last activated; set while the first page is added and read every
        /// frame by OnBeforeInput.
        /// </summary>
        SettingsTab? _activeTab;
        /// <summary>
        /// The mode of the game whose menu opened the dialog, or null.
        /// </summary>
        readonly Modes.GameModeManager? _currentGameMode;

        /// <param name="currentGameMode">Opened from a game's menu, the game's mode, whose
        /// settings of the game under way get a tab of their own, under the mode's name.</param>
        public SettingsDialog(Modes.GameModeManager? currentGameMode = null)
        {
            _currentGameMode = currentGameMode;
            var toolTipLabel = new ToolTipLabel(); AddDropTarget(toolTipLabel); ToolTipDisplay = toolTipLabel;

            // Anchored at the centre with edges at ±350 and ±275, the box is 700 by 550 units.
            _tabBox = new TabBox
            {
                AnchorRect = AnchorPresets.Center,
                Rect = Halfling.Geometry.Rect.FromEdges(-350, -275, 350, 275),
            };
            _tabBox.TabsListBox.DockMode = DockMode.Left;
            _tabBox.TabsListBox.Width = 200;
            // Only the right-hand border pieces are drawn, giving a single edge between the list
            // and the page.
            _tabBox.TabsListBox.NineSlice.Flags = NineSliceFlags.Right | NineSliceFlags.UpRight | NineSliceFlags.DownRight;
            _tabBox.TabsListBox.Children.BorderPadding = 10;
            _tabBox.TabsListBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

            AddChild(_tabBox);

            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/Graphics/TabName"), new GraphicsSettingsTab());
            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/Audio/TabName"), new AudioSettingsTab());
            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/Gameplay/TabName"), new GameplaySettingsTab());
            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/Camera/TabName"), new CameraSettingsTab());
            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/Designer/TabName"), new DesignerSettingsTab());
            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/Saves/TabName"), new SavesSettingsTab());
            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/Multiplayer/TabName"), new MultiplayerSettingsTab());
            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/Accessibility/TabName"), new AccessibilitySettingsTab());
            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/Controls/TabName"), new ControlBindingsTab());
            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/GifRecorder/TabName"), new RecorderSettingsTab());
            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/Misc/TabName"), new MiscSettings());
            // A game tab is added only when a mode was passed and it offers one. Its title is
            // looked up in the mode registry by the TypeName of the mode type's
            // SerialDerivedTypeAttribute, which must be present or the null-forgiving access
            // throws.
            if (currentGameMode?.GetCurrentGameSettingsTab() is { } gameTab)
                AddSettingsGroup(_tabBox, Modes.SPModes.ModesByID[currentGameMode.GetType().GetCustomAttribute<SerialDerivedTypeAttribute>()!.TypeName].Metadata.NameKey, gameTab);

            var okayCancelBox = new SimpleBox
            {
                DockMode = DockMode.Bottom,
                Height = 60,
                NineSlice = { Flags = NineSliceFlags.Up },
                Children = { BorderPadding = 10 }
            };

            // Placed first among the tab box's docked children, ahead of the left-docked tab list.
            _tabBox.DockedChildren.Insert(0, okayCancelBox);

            // Buttons are placed by percent of the strip width: Okay 0–25, Cancel 25–50, Apply
            // 75–100, leaving 50–75 empty; the 5-unit offsets open gaps between neighbours.
            var okayButton = new Button(WidgetRules.Instance.OkayButton)
            {
                PercentileRect = new(0, 0, 25, 100),
                Right = -5,
                TextProvider = Strings.KeyString("Misc/Okay"),
                Hotkey = Inputs.General.Confirm,
            };
            okayButton.Clicked += OnOkayClicked;

            okayCancelBox.AddChild(okayButton);

            var cancelButton = new Button
            {
                PercentileRect = new(25, 0, 25, 100),
                Left = 5,
                TextProvider = Strings.KeyString("Misc/Cancel"),
                Hotkey = Inputs.General.Cancel,
            };
            cancelButton.Clicked += OnCancelClicked;

            okayCancelBox.AddChild(cancelButton);

            // Apply starts unusable; OnBeforeInput enables it once the active tab reports changes,
            // and OnApplyClicked disables it again.
            _applyBtn = new Button
            {
                PercentileRect = new(75, 0, 25, 100),
                Left = 5,
                TextProvider = Strings.KeyString("Misc/Apply"),
                SelfInputActive = false,
            };
            _applyBtn.Clicked += OnApplyClicked;

            okayCancelBox.AddChild(_applyBtn);

            WidgetRules.AddDialogTweens(this);

            // Hooked after every tab is added, because OnBeforeInput assumes _activeTab is already
            // set.
            BeforeFrameInput += OnBeforeInput;
        }

        /// <summary>
        /// Only ever enables Apply, so switching to an unchanged tab leaves it enabled until it is
        /// clicked.
        /// </summary>
        void OnBeforeInput(object? sender, EventArgs e)
        {
            if (_activeTab!.HasChanges())
                _applyBtn.SelfInputActive = true;
        }

        /// <summary>
        /// Adds one tab and wires its page so the tab's GUI is built when the page starts rendering
        /// and torn down when it stops.
        /// </summary>
        void AddSettingsGroup(TabBox tabBox, ITextProvider tabText, SettingsTab tab)
        {
            var tabPage = tabBox.AddTab(tabText, out ListItem tabBtn, WidgetRules.Instance.LeftTabButton);
            // Height follows the label's layout plus 8 units of padding; width is left to the
            // list's stretch layout.
            tabBtn.AutoSize.AutoHeightMode = AutoSizeMode.VerticalLayout;
            tabBtn.AutoSize.AutoWidthMode = AutoSizeMode.Never;
            tabBtn.AutoSize.HeightPadding = 8;

            // Every text state gets the same side padding and clips long names instead of
            // overflowing the 200-wide list.
            tabBtn.StateNormalTextRenderer.Padding = new(10, 0, 10, 0);
            tabBtn.StateNormalTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Clip;
            tabBtn.StateHighlightedTextRenderer.Padding = new(10, 0, 10, 0);
            tabBtn.StateHighlightedTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Clip;
            tabBtn.StatePressedTextRenderer.Padding = new(10, 0, 10, 0);
            tabBtn.StatePressedTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Clip;
            tabBtn.StateDisabledTextRenderer.Padding = new(10, 0, 10, 0);
            tabBtn.StateDisabledTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Clip;
            tabBtn.SelectedTextRenderer.Padding = new(10, 0, 10, 0);
            tabBtn.SelectedTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Clip;

            tabPage.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom; // same algo as CreateToggledCategory
            tabPage.DockedChildren.RemainderPadding = new Halfling.Gui.Borders(8);
            tabPage.Children.WidgetPadding = new Halfling.Geometry.Vector2(10, 10);
            tabPage.Children.ClipPadding = new Halfling.Gui.Borders(-10); // Ensures scrolling past the fist widget in the settings box won't cut it off at all
            tabPage.Children.BorderPadding = 10;
            tabPage.ScrollBarController.ShowVertical = ScrollBarShowMode.Auto;

            tabPage.Activated += (_, _) => _activeTab = tab;

            void CreateGui()
            {
                // Builds only when the page itself is active; the app clock's elapsed time for
                // this frame is reset after the build.
                if (tabPage.SelfActive)
                {
                    tab.CreateSettingsGui(tabPage);
                    App.Clock.ResetThisFrameElapsedTime();
                }
            }
            tabPage.RenderingActivated += (_, _) => CreateGui();

            // The first tab is shown by AddTab itself, before the handlers above were added.
            if (tabPage.IsActive)
            {
                _activeTab = tab;
                if (tabPage.IsRenderingActive)
                    CreateGui();
            }
            // Hidden pages drop all their widgets, so each showing calls CreateSettingsGui afresh
            // and values kept only in widgets are lost on a tab switch.
            tabPage.RenderingDeactivated += (_, _) =>
            {
                tabPage.Children.Clear();
                App.Clock.ResetThisFrameElapsedTime();
            };

            // Kept in tab order, which OnApplyClicked relies on when it maps the selected index
            // onto the rebuilt dialog.
            _settingsGroups.Add(tab);
        }

        /// <summary>
        /// Closes the dialog before applying, so any revert or restart prompt appears without it,
        /// and the reload result is ignored.
        /// </summary>
        async void OnOkayClicked(object? sender, EventArgs e)
        {
            App.Director.PopState(this);
            await ApplySettings();
        }

        /// <summary>
        /// Every tab reverts, not just the active one, because any tab may hold unapplied values.
        /// </summary>
        void OnCancelClicked(object? sender, EventArgs e)
        {
            foreach (SettingsTab group in _settingsGroups)
                group.RevertSettings();

            App.Director.PopState(this);
        }

        async void OnApplyClicked(object? sender, EventArgs e)
        {
            // Disabled before the awaits; OnBeforeInput turns it back on only when the active tab
            // again reports changes.
            _applyBtn.SelfInputActive = false;
            // True only when the display revert prompt rolled settings back; this dialog is then
            // replaced by a new one built from current settings, showing the same tab.
            if (await ApplySettings())
            {
                // Read before popping; the index maps to the same tab in the new dialog because
                // tabs are added in a fixed order and the same game mode is passed.
                int oldIndex = _tabBox.TabsListBox.Children.IndexOf(_tabBox.TabsListBox.SelectedWidget);
                App.Director.PopState(this);
                var dialog = new SettingsDialog(_currentGameMode);
                dialog._tabBox.TabsListBox.SelectedWidget = dialog._tabBox.TabsListBox.Children[oldIndex];
                App.Director.PushState(dialog);
            }
        }

        /// <summary>
        /// Applies every tab, runs the display and restart prompts, and returns whether display
        /// settings were reverted.
        /// </summary>
        async Task<bool> ApplySettings()
        {
            // Snapshot taken before any tab applies, so DiffersFromCurrent compares the old
            // display settings with the newly applied ones.
            var settings = DisplayRevertDialog.Settings.FromCurrent();

            // Evaluated before the groups apply, from each tab's state at that point.
            bool requiresRestart = _settingsGroups.Any(sg => sg.RequiresRestart);
            foreach (var sg in _settingsGroups)
                sg.ApplySettings();

            Logger.Log("Settings changed:");
            Settings.WriteSettingsToLog("\t");

            bool needsReload = false;
            if (settings.DiffersFromCurrent())
            {
                var revertDiag = new DisplayRevertDialog(settings);
                // Awaited so WasReverted is read only after the revert prompt has closed.
                await App.Director.PushState(revertDiag);
                needsReload = revertDiag.WasReverted;
            }

            if (requiresRestart)
            {
                // Only Confirm restarts; choosing later just closes the prompt and the applied
                // settings stay in effect.
                var response = await TwoButtonDialog.Show(Strings.GetText("Settings/RestartRequired"), Strings.GetText("Settings/RestartNow"), Strings.GetText("Settings/RestartLater"));

                if (response == TwoButtonDialog.DialogResponse.Confirm)
                    GameApp.RestartApp();
            }

            return needsReload;
        }
    }
}
