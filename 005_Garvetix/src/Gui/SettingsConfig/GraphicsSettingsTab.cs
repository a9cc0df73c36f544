/*
 * Builds the graphics page of the settings screen and keeps every edit in private fields until
 * ApplySettings writes them to App.Window and Settings. The fields are filled once, when the tab
 * object is constructed, and HasChanges compares them against the live values. Language is the
 * exception: picking one loads it at once, and RevertSettings reloads the language remembered in
 * _originalLang. The monitor, resolution and refresh-rate drop lists are chained, so each choice
 * refills the next list from GetMonitorScreenModes. Changes to window mode, monitor, resolution or
 * the window itself re-run a check that enables only the DPI scale modes allowed for the relevant
 * size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Garvetix.Localization;
using Halfling;
using Halfling.Collections;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Logging;
using Halfling.Windows;

namespace Garvetix.Gui.SettingsConfig {

    internal class GraphicsSettingsTab : SettingsTab {
        /// <summary>
        /// Lower bound applied to every typed FPS limit, so typing 12 stores 30.
        /// </summary>
        private const float MIN_FPS_LIMIT = 30;
        /// <summary>
        /// Starting value for the limit field when the window has no limit (FpsLimit of 0), and the
        /// value used when the typed text does not parse.
        /// </summary>
        private const float DEFAULT_FPS_LIMIT = 100;

        /// <summary>
        /// The order of each of these lists is the order of the items in its drop list.
        /// </summary>
        private static readonly List<WindowMode> SELECTABLE_WINDOW_MODES = new List<WindowMode>() {
            WindowMode.BorderlessFullScreen,
            WindowMode.ExclusiveFullScreen,
            WindowMode.Resizable
        };

        private static readonly List<VSyncMode> SELECTABLE_VSYNC_MODES = new List<VSyncMode>() {
            VSyncMode.Off,
            VSyncMode.On,
            VSyncMode.TripleBuffer
        };

        /// <summary>
        /// GetBestDpiModeWidget walks this list in order, so the last enabled entry becomes the
        /// fallback when the preferred mode is disabled.
        /// </summary>
        private static readonly List<DpiScaleMode> SELECTABLE_DPI_MODES = new List<DpiScaleMode>() {
            DpiScaleMode.Dpi100,
            DpiScaleMode.Dpi150,
            DpiScaleMode.Dpi200
        };

        /// <summary>
        /// The enum names also form the localization keys for the item text, so renaming a value
        /// changes its key.
        /// </summary>
        private static readonly List<FpsTargetMode> SELECTABLE_TARGET_FPS_MODES = new List<FpsTargetMode>() {
            FpsTargetMode.FpsTarget0,
            FpsTargetMode.FpsTarget30,
            FpsTargetMode.FpsTarget60
        };

        /// <summary>
        /// Field initializers run when the tab object is created, so this snapshot reflects the
        /// window and settings at that moment, not when CreateSettingsGui runs.
        /// </summary>
        private WindowMode _windowMode = App.Window.WindowMode;
        private int _monitorIndex = App.Window.MonitorIndex;
        private ScreenMode _fullscreenMode = App.Window.FullScreenMode;
        private VSyncMode _vsyncMode = App.Window.VSync;
        private DpiScaleMode _dpiScaleMode = Settings.DpiScaleMode;
        private bool _lockCursor = Settings.LockCursor;
        private FpsTargetMode _targetFps = Settings.TargetFps;
        /// <summary>
        /// An FPS limit of 0 is treated as the limit being off; the toggle and the number are kept
        /// apart so the typed value survives turning the limit off and on.
        /// </summary>
        private bool _fpsLimitEnabled = !App.Window.FpsLimit.Equals(0.0f);
        /// <summary>
        /// Worked example: FpsLimit 0 gives enabled false and value 100; FpsLimit 144 gives enabled
        /// true and value 144.
        /// </summary>
        private float _fpsLimitValue = App.Window.FpsLimit.Equals(0.0f) ? DEFAULT_FPS_LIMIT : App.Window.FpsLimit;
        private bool _animateBackgrounds = Settings.AnimateBackgrounds;
        private bool _fancyParticles = Settings.FancyParticles;
        private bool _uncompressedTextures = Settings.UncompressedTextures;
        private bool _backgroundGrid = Settings.BackgroundGrid;
        private bool _screenShake = Settings.ScreenShake;
        /// <summary>
        /// The language to restore on revert; ApplySettings moves it to whatever language is
        /// current.
        /// </summary>
        private LanguageInfo _originalLang = Strings.CurrentLanguage;

        /// <summary>
        /// Only the texture setting is compared, so other changes never ask for a restart; after
        /// ApplySettings the two values match and this returns false.
        /// </summary>
        public override bool RequiresRestart => _uncompressedTextures != Settings.UncompressedTextures;

        /// <summary>
        /// The FPS line compares the effective limit: with the toggle off the pending value counts
        /// as 0, so turning the toggle off over a limit of 144 is a change, but editing the number
        /// while the toggle is off is not. Because a language loads immediately, any difference
        /// from _originalLang also counts as unsaved.
        /// </summary>
        public override bool HasChanges() => App.Window.WindowMode != _windowMode ||
                                             App.Window.MonitorIndex != _monitorIndex ||
                                             App.Window.FullScreenMode != _fullscreenMode ||
                                             App.Window.VSync != _vsyncMode ||
                                             Settings.DpiScaleMode != _dpiScaleMode ||
                                             Settings.LockCursor != _lockCursor ||
                                             Settings.TargetFps != _targetFps ||
                                             App.Window.FpsLimit.Equals(_fpsLimitEnabled ? _fpsLimitValue : 0.0f) != true ||
                                             Settings.AnimateBackgrounds != _animateBackgrounds ||
                                             Settings.FancyParticles != _fancyParticles ||
                                             Settings.UncompressedTextures != _uncompressedTextures ||
                                             Settings.BackgroundGrid != _backgroundGrid ||
                                             Settings.ScreenShake != _screenShake ||
                                             _originalLang != Strings.CurrentLanguage;

        /// <summary>
        /// Writes every pending field back. Setting _originalLang last means a later revert keeps
        /// the newly chosen language and HasChanges stops reporting it.
        /// </summary>
        public override void ApplySettings() {
            App.Window.WindowMode = _windowMode;
            App.Window.MonitorIndex = _monitorIndex;
            App.Window.FullScreenMode = _fullscreenMode;
            App.Window.VSync = _vsyncMode;
            Settings.DpiScaleMode = _dpiScaleMode;
            Settings.LockCursor = _lockCursor;
            // The cursor trap follows the new setting immediately rather than waiting for a later
            // update.
            if (Settings.LockCursor)
                App.Mouse.Trap();
            else
                App.Mouse.Untrap();
            Settings.TargetFps = _targetFps;
            // A disabled limit is written as 0, the value the constructor reads back as limit off.
            App.Window.FpsLimit = _fpsLimitEnabled ? _fpsLimitValue : 0.0f;
            Settings.AnimateBackgrounds = _animateBackgrounds;
            Settings.FancyParticles = _fancyParticles;
            Settings.UncompressedTextures = _uncompressedTextures;
            Settings.BackgroundGrid = _backgroundGrid;
            Settings.ScreenShake = _screenShake;
            _originalLang = Strings.CurrentLanguage;
        }

        /// <summary>
        /// Only the language needs undoing, because every other edit stayed in this tab's fields;
        /// those fields are not reset here.
        /// </summary>
        public override void RevertSettings() {
            Strings.LoadLanguage(_originalLang);
        }

        /// <summary>
        /// Builds the widgets in three category boxes. The order of steps matters: handlers that
        /// touch several lists are attached only after all of those lists exist. Each initial
        /// selection is set after its binding is built, and the DPI check runs after the window
        /// mode has been selected.
        /// </summary>
        public override void CreateSettingsGui(ScrollBox page) {
            var displayCategoryBox = CreateCategoryBox(page, Strings.KeyString("Settings/Graphics/DisplayLbl"));

            #region Select Language

            var language = new DropList {
                ToolTips = { TextProvider = Strings.KeyString("Settings/Graphics/LanguageTip") }
            };
            // The binding maps languages to list items in both directions; the handler below uses
            // it to turn the selected widget back into a language.
            var languageBinding = language.ListBox.Children.BindToData(Strings.GetAvailableLanguages(), lang => new ListItem { Text = lang.Name });
            language.SelectedWidget = languageBinding.GetWidgetForData(Strings.CurrentLanguage);
            displayCategoryBox.AddChild(language.WrapInLabeledBox(Strings.KeyString("Settings/Graphics/Language"), 40.0f, 32.0f));
            // Unlike the other controls, this applies the choice at once, which is why
            // RevertSettings must reload _originalLang.
            language.ListBox.SelectionManager.WidgetSelected += (a, b) => {
                var newLang = languageBinding.GetDataForWidget(language.SelectedWidget);
                Strings.LoadLanguage(newLang);
                Strings.MaybeShowTranslationMessage();
            };

            #endregion

            #region Select WindowMode

            var windowMode = new DropList {
                ToolTips = { TextProvider = Strings.KeyString("Settings/Graphics/WindowModeTip") }
            };
            var windowModeBinding = windowMode.ListBox.Children.BindToData(SELECTABLE_WINDOW_MODES, mode => {
                ListItem i = new ListItem();
                
                switch(mode) {
                    case WindowMode.ExclusiveFullScreen:
                        i.TextProvider = Strings.KeyString("Settings/Graphics/ExclusiveFullScreen");
                        i.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/ExclusiveFullScreenTip");
                        break;
                    case WindowMode.Resizable:
                        i.TextProvider = Strings.KeyString("Settings/Graphics/ResizableWindow");
                        i.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/ResizableWindowTip");
                        break;
                    case WindowMode.BorderlessFullScreen:
                        i.TextProvider = Strings.KeyString("Settings/Graphics/BorderlessFullScreen");
                        i.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/BorderlessFullScreenTip");
                        break;
                }
                return i;
            });
            // Only records the mode; a second handler on this same event, added further down once
            // the dependent widgets exist, shows or hides those widgets.
            windowMode.ListBox.SelectionManager.WidgetSelected += (a, b) => {
                _windowMode = windowModeBinding.GetDataForWidget(windowMode.SelectedWidget);
            };
            displayCategoryBox.AddChild(windowMode.WrapInLabeledBox(Strings.KeyString("Settings/Graphics/WindowMode"), 40.0f, 32.0f));

            #endregion

            #region Select Monitor

            var monitor = new DropList {
                ToolTips = { TextProvider = Strings.KeyString("Settings/Graphics/MonitorTip") }
            };
            // All four button states get the same text settings, so a long monitor name shrinks,
            // aligns left and clips the same way whether normal, highlighted, pressed or disabled.
            var monitorState = monitor.StateNormalTextRenderer;
            monitorState.OversizeMode = OversizeMode.ShrinkToFit;
            monitorState.HAlignment = HAlignment.Left;
            monitorState.Clip = true;
            var monitorStateHighlight = monitor.StateHighlightedTextRenderer;
            monitorStateHighlight.OversizeMode = OversizeMode.ShrinkToFit;
            monitorStateHighlight.HAlignment = HAlignment.Left;
            monitorStateHighlight.Clip = true;
            var monitorStatePressed = monitor.StatePressedTextRenderer;
            monitorStatePressed.OversizeMode = OversizeMode.ShrinkToFit;
            monitorStatePressed.HAlignment = HAlignment.Left;
            monitorStatePressed.Clip = true;
            var monitorStateDisabled = monitor.StateDisabledTextRenderer;
            monitorStateDisabled.OversizeMode = OversizeMode.ShrinkToFit;
            monitorStateDisabled.HAlignment = HAlignment.Left;
            monitorStateDisabled.Clip = true;
            // Monitors are added as plain children without a binding; handlers below use the
            // selected child's position as the monitor index. The item whose MonitorIndex matches
            // the pending index starts selected.
            foreach(var m in App.Window.GetAvailableMonitors()) {
                var item = new ListItem { Text = m.ToString() };
                monitor.AddChild(item);
                if(m.MonitorIndex == _monitorIndex) {
                    item.IsSelected = true;
                }
            }
            var fullscreenMonitorBox = monitor.WrapInLabeledBox(Strings.KeyString("Settings/Graphics/Monitor"), 40.0f, 32.0f);
            displayCategoryBox.AddChild(fullscreenMonitorBox);

            #endregion

            #region Select Resolution

            // Distinct resolutions in the order GetMonitorScreenModes returns them. Later handlers
            // refill this same source with Clear and AddRange instead of touching the drop list,
            // and the binding supplies the items.
            var resolutions = new ListDataSource<IntVector2>(GetMonitorScreenModes().Select(sm => sm.Resolution).Distinct(), true);
            var fullscreenResolution = new DropList {
                ToolTips = { TextProvider = Strings.KeyString("Settings/Graphics/ResolutionTip") }
            };
            var fullscreenResolutionBinding = fullscreenResolution.ListBox.Children.BindToData(resolutions, res => new ListItem {
                TextProvider = Strings.KeyStringFmt("Settings/Graphics/ResolutionFmt", res.X, res.Y)
            });
            // With no modes left after filtering, nothing is selected. Otherwise the pending
            // resolution is chosen if it is offered, else the first entry.
            if(resolutions.Count > 0) {
                fullscreenResolution.SelectedWidget = fullscreenResolutionBinding.HasWidgetForData(_fullscreenMode.Resolution) ?
                    fullscreenResolutionBinding.GetWidgetForData(_fullscreenMode.Resolution) : fullscreenResolutionBinding.GetWidgetForData(resolutions.First());
            }
            var fullscreenResolutionBox = fullscreenResolution.WrapInLabeledBox(Strings.KeyString("Settings/Graphics/Resolution"), 40.0f, 32.0f);
            displayCategoryBox.AddChild(fullscreenResolutionBox);

            #endregion

            #region Select refreshRate

            // Refresh rates are only those of modes matching the resolution just selected above.
            // The pending rate is kept if offered, otherwise the last entry is picked.
            var refreshRates = new ListDataSource<int>(GetMonitorScreenModes().Where(sm => sm.Resolution == fullscreenResolutionBinding.GetDataForWidget(fullscreenResolution.SelectedWidget))
                .Select(sm => sm.RefreshRate), true);
            var fullscreenRefreshRate = new DropList {
                ToolTips = { TextProvider = Strings.KeyString("Settings/Graphics/RefreshRateTip") }
            };
            var fullscreenRefreshRateBinding = fullscreenRefreshRate.ListBox.Children.BindToData(refreshRates, rr => new ListItem {
                TextProvider = Strings.KeyStringFmt("Settings/Graphics/RefreshRateFmt", rr)
            });
            if (refreshRates.Count > 0) {
                fullscreenRefreshRate.SelectedWidget = fullscreenRefreshRateBinding.HasWidgetForData(_fullscreenMode.RefreshRate) ?
                    fullscreenRefreshRateBinding.GetWidgetForData(_fullscreenMode.RefreshRate) : fullscreenRefreshRateBinding.GetWidgetForData(refreshRates.Last());
            }
            var fullscreenRefreshRateBox = fullscreenRefreshRate.WrapInLabeledBox(Strings.KeyString("Settings/Graphics/RefreshRate"), 40.0f, 32.0f);
            displayCategoryBox.AddChild(fullscreenRefreshRateBox);

            #endregion
            
            // A new monitor refills the resolutions for that monitor and reselects the pending
            // resolution, or the first one if that monitor does not offer it. _fullscreenMode is
            // not changed here; that happens in the resolution handler below.
            monitor.ListBox.SelectionManager.WidgetSelected += (a, b) => {
                _monitorIndex = monitor.ListBox.Children.IndexOf(monitor.SelectedWidget);
                
                resolutions.Clear();
                resolutions.AddRange(GetMonitorScreenModes(_monitorIndex)
                    .Select(sm => sm.Resolution).Distinct());
                fullscreenResolution.SelectedWidget = fullscreenResolutionBinding.HasWidgetForData(_fullscreenMode.Resolution) ?
                    fullscreenResolutionBinding.GetWidgetForData(_fullscreenMode.Resolution) : fullscreenResolutionBinding.GetWidgetForData(resolutions.FirstOrDefault());
            };
            
            // The monitor is read from the monitor list's selection rather than _monitorIndex. The
            // chosen resolution is stored in the pending mode, and the refresh-rate list is
            // rebuilt for that resolution on that monitor, keeping the pending rate when present
            // or else taking the last one.
            fullscreenResolution.ListBox.SelectionManager.WidgetSelected += (a, b) => {
                var newMonitorIndex = monitor.ListBox.Children.IndexOf(monitor.SelectedWidget);
                var newResolution = fullscreenResolutionBinding.GetDataForWidget(fullscreenResolution.SelectedWidget);
                _fullscreenMode.Resolution = newResolution;

                refreshRates.Clear();
                refreshRates.AddRange(GetMonitorScreenModes(newMonitorIndex).Where(sm => sm.Resolution == newResolution)
                    .Select(sm => sm.RefreshRate));
                fullscreenRefreshRate.SelectedWidget = fullscreenRefreshRateBinding.HasWidgetForData(_fullscreenMode.RefreshRate) ?
                    fullscreenRefreshRateBinding.GetWidgetForData(_fullscreenMode.RefreshRate) : fullscreenRefreshRateBinding.GetWidgetForData(refreshRates.Last());
            };
            
            fullscreenRefreshRate.ListBox.SelectionManager.WidgetSelected += (a, b) => {
                _fullscreenMode.RefreshRate = fullscreenRefreshRateBinding.GetDataForWidget(fullscreenRefreshRate.SelectedWidget);
            };

            #region Select V-Sync

            var vSync = new DropList {
                ToolTips = { TextProvider = Strings.KeyString("Settings/Graphics/VSyncTip") }
            };
            var vSyncBinding = vSync.ListBox.Children.BindToData(SELECTABLE_VSYNC_MODES, mode => {
                ListItem i = new ListItem();

                switch(mode) {
                    case VSyncMode.Off:
                        i.TextProvider = Strings.KeyString("Settings/Graphics/VSyncOff");
                        i.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/VSyncOffTip");
                        break;
                    case VSyncMode.On:
                        i.TextProvider = Strings.KeyString("Settings/Graphics/VSyncOn");
                        i.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/VSyncOnTip");
                        break;
                    case VSyncMode.TripleBuffer:
                        i.TextProvider = Strings.KeyString("Settings/Graphics/VSyncTriBuf");
                        i.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/VSyncTriBufTip");
                        break;
                }

                return i;
            });
            displayCategoryBox.AddChild(vSync.WrapInLabeledBox(Strings.KeyString("Settings/Graphics/VSync"), 40.0f, 32.0f));
            // If the current V-Sync mode is not in the selectable list, Off is shown instead.
            vSync.SelectedWidget = vSyncBinding.HasWidgetForData(_vsyncMode) ? vSyncBinding.GetWidgetForData(_vsyncMode) : vSyncBinding.GetWidgetForData(VSyncMode.Off);
            vSync.ListBox.SelectionManager.WidgetSelected += (a, b) => {
                _vsyncMode = vSyncBinding.GetDataForWidget(vSync.SelectedWidget);
            };
            
            #endregion

            #region Select Auto DPI Scaling

            var dpiMode = new DropList {
                ToolTips = { TextProvider = Strings.KeyString("Settings/Graphics/DpiScalingTip") }
            };
            // Each item carries a disabled tooltip, shown when the DPI check below switches the
            // item's input off.
            var dpiModeBinding = dpiMode.ListBox.Children.BindToData(SELECTABLE_DPI_MODES, mode => {
                ListItem i = new ListItem {
                    TextProvider = Strings.KeyString($"Settings/Graphics/{mode}"),
                    ToolTips = {
                        InputDisabledTextProvider = Strings.KeyString("Settings/Graphics/DpiScaleDisabledTip")
                    }
                };
                return i;
            });
            displayCategoryBox.AddChild(dpiMode.WrapInLabeledBox(Strings.KeyString("Settings/Graphics/DpiScaling"), 40.0f, 32.0f));

            // Set only while updateDpiModes picks a widget itself, so a forced selection does not
            // overwrite the mode the player chose. Worked example: the player picks Dpi200, and
            // the window then becomes too small for it. The list shows Dpi150, but _dpiScaleMode
            // stays Dpi200, so when the size allows it again, Dpi200 is picked back.
            bool isAutoSelectingDpiWidget = false;
            dpiMode.ListBox.SelectionManager.WidgetSelected += (a, b) => {
                if (!isAutoSelectingDpiWidget) {
                    _dpiScaleMode = dpiModeBinding.GetDataForWidget(dpiMode.SelectedWidget);
                }
            };

            #endregion

            #region Lock cursor to window

            // The checkbox starts with its input off when the pending mode is exclusive full
            // screen; the window mode handler below keeps this in step afterwards.
            var lockCursor = new ToggleButton(ToggleButton.Style.CheckBox) {
                TextProvider = Strings.KeyString("Settings/Graphics/LockCursor"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Graphics/LockCursorTip") },
                Height = 32.0f,
                SelfInputActive = _windowMode != WindowMode.ExclusiveFullScreen,
                IsSelected = _lockCursor
            };
            // The same tooltip is shown when the checkbox is disabled.
            lockCursor.ToolTips.InputDisabledTextProvider = lockCursor.ToolTips.TextProvider;
            // Copies the checked-and-disabled look onto the unchecked-and-disabled state, so a
            // disabled checkbox looks the same whichever value it holds.
            lockCursor.DeselectedDisabledNineSlice.CopySettingsFrom(lockCursor.SelectedDisabledNineSlice);
            displayCategoryBox.AddChild(lockCursor);
            lockCursor.SelectionChanged += (a, b) => {
                _lockCursor = lockCursor.IsSelected;
            };

            #endregion Lock cursor to window

            // Resolution and refresh rate apply only to exclusive full screen, the monitor choice
            // is hidden for a resizable window, and cursor locking cannot be edited in exclusive
            // full screen.
            windowMode.ListBox.SelectionManager.WidgetSelected += (a, b) => {
                var newMode = windowModeBinding.GetDataForWidget(windowMode.SelectedWidget);
                fullscreenResolutionBox.SelfActive = newMode == WindowMode.ExclusiveFullScreen;
                fullscreenRefreshRateBox.SelfActive = newMode == WindowMode.ExclusiveFullScreen;
                fullscreenMonitorBox.SelfActive = newMode != WindowMode.Resizable;
                lockCursor.SelfInputActive = newMode != WindowMode.ExclusiveFullScreen;
            };
            // Placed after both window mode handlers are attached; falls back to Resizable when
            // the pending mode is not selectable (for example Windowed).
            windowMode.SelectedWidget = windowModeBinding.HasWidgetForData(_windowMode) ? windowModeBinding.GetWidgetForData(_windowMode) : windowModeBinding.GetWidgetForData(WindowMode.Resizable);
            
            // Has the EventHandler signature so it can be subscribed to events and also called
            // directly with nulls. For each DPI item it tests the mode against a size chosen by
            // window mode: the current window size for windowed or resizable, the selected
            // monitor's desktop size for borderless, and for exclusive full screen the selected
            // resolution, or the desktop size when the resolution list is empty. Any other mode
            // throws.
            void updateDpiModes(object sender, EventArgs args) {
                // update which modes are allowed
                foreach (var widget in dpiMode.ListBox.Children) {
                    DpiScaleMode mode = dpiModeBinding.GetDataForWidget(widget);
                    switch (windowModeBinding.GetDataForWidget(windowMode.SelectedWidget)) {
                        case WindowMode.Windowed:
                        case WindowMode.Resizable:
                            widget.SelfInputActive = Settings.IsDpiScaleAllowedForResolution(mode, App.Window.Size);
                            break;
                        case WindowMode.BorderlessFullScreen:
                            var monitorIndex = monitor.ListBox.Children.IndexOf(monitor.SelectedWidget);
                            widget.SelfInputActive = Settings.IsDpiScaleAllowedForResolution(mode, App.Window.GetMonitorDesktopBounds(monitorIndex).Size);
                            break;
                        case WindowMode.ExclusiveFullScreen:
                            var resolution = fullscreenResolution.SelectedWidget != null ?
                                fullscreenResolutionBinding.GetDataForWidget(fullscreenResolution.SelectedWidget) :
                                App.Window.GetMonitorDesktopBounds(monitor.ListBox.Children.IndexOf(monitor.SelectedWidget)).Size;
                            widget.SelfInputActive = Settings.IsDpiScaleAllowedForResolution(mode, resolution);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }

                // select appropriate widget
                isAutoSelectingDpiWidget = true;
                // The flag brackets this assignment so the selection handler ignores it; the
                // result can be null when no mode is allowed.
                dpiMode.SelectedWidget = GetBestDpiModeWidget();
                isAutoSelectingDpiWidget = false;
            }

            // Returns the widget for _dpiScaleMode if it is enabled, otherwise the last enabled
            // widget in list order, or null if none is enabled. Worked example: preference Dpi200
            // with only Dpi100 and Dpi150 enabled returns the Dpi150 widget.
            SelectableButton GetBestDpiModeWidget() {
                SelectableButton fallbackSelection = null;
                foreach (var mode in SELECTABLE_DPI_MODES) {
                    if (dpiModeBinding.TryGetWidgetForData(mode, out var widget) && widget.SelfInputActive) {
                        if (mode == _dpiScaleMode) {
                            return widget;
                        }
                        fallbackSelection = widget;
                    }
                }
                return fallbackSelection;
            }

            // Runs once now to set the initial enabled states and selection before any event
            // fires.
            updateDpiModes(null, null);

            #region Performance Section
            
            var performanceCategoryBox = CreateCategoryBox(page, Strings.KeyString("Settings/Graphics/PerformanceLbl"));

            #region Select Target FPS

            var targetFps = new DropList {
                ToolTips = { TextProvider = Strings.KeyString("Settings/Graphics/FpsTargetTip") }
            };
            var targetFpsBinding = targetFps.ListBox.Children.BindToData(SELECTABLE_TARGET_FPS_MODES, mode => {
                ListItem i = new ListItem {
                    TextProvider = Strings.KeyString($"Settings/Graphics/{mode}"),
                };
                return i;
            });
            performanceCategoryBox.AddChild(targetFps.WrapInLabeledBox(Strings.KeyString("Settings/Graphics/FpsTarget"), 40.0f, 32.0f));
            // If the stored target is not among the offered modes, FpsTarget30 is shown.
            targetFps.SelectedWidget = targetFpsBinding.HasWidgetForData(_targetFps) ? targetFpsBinding.GetWidgetForData(_targetFps) : targetFpsBinding.GetWidgetForData(FpsTargetMode.FpsTarget30);

            targetFps.ListBox.SelectionManager.WidgetSelected += (a, b) => {
                _targetFps = targetFpsBinding.GetDataForWidget(targetFps.SelectedWidget);
            };
            
            #endregion
            
            var animateBackgrounds = new ToggleButton(ToggleButton.Style.CheckBox) {
                TextProvider = Strings.KeyString("Settings/Graphics/AnimateBackgrounds"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Graphics/AnimateBackgroundsTip") },
                Height = 32.0f,
                IsSelected = _animateBackgrounds
            };
            performanceCategoryBox.AddChild(animateBackgrounds);

            animateBackgrounds.SelectionChanged += (a, b) => {
                _animateBackgrounds = animateBackgrounds.IsSelected;
            };

            var fancyParticles = new ToggleButton(ToggleButton.Style.CheckBox) {
                TextProvider = Strings.KeyString("Settings/Graphics/FancyParticles"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Graphics/FancyParticlesTip") },
                Height = 32.0f,
                IsSelected = _fancyParticles
            };
            performanceCategoryBox.AddChild(fancyParticles);

            fancyParticles.SelectionChanged += (a, b) => {
                _fancyParticles = fancyParticles.IsSelected;
            };

            var uncompressedTextures = new ToggleButton(ToggleButton.Style.CheckBox) {
                TextProvider = Strings.KeyString("Settings/Graphics/UncompressedTextures"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Graphics/UncompressedTexturesTip") },
                Height = 32.0f,
                IsSelected = _uncompressedTextures
            };
            performanceCategoryBox.AddChild(uncompressedTextures);

            uncompressedTextures.SelectionChanged += (a, b) => {
                _uncompressedTextures = uncompressedTextures.IsSelected;
            };

            var limitFps = new ToggleButton(ToggleButton.Style.CheckBox) {
                TextProvider = Strings.KeyString("Settings/Graphics/LimitFps"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Graphics/LimitFpsTip") },
                Height = 32.0f,
                IsSelected = _fpsLimitEnabled
            };
            performanceCategoryBox.AddChild(limitFps);

            // Only the toggle is stored; _fpsLimitValue is kept either way, and ApplySettings
            // writes 0 when the toggle is off.
            limitFps.SelectionChanged += (a, b) => {
                _fpsLimitEnabled = limitFps.IsSelected;
            };

            // An indented row, 32 units from the left, holding the number field and its label.
            var fpsLimitBox = new LayoutBox {
                Height = 28.0f,
                NineSlice = { Flags = NineSliceFlags.None },
                Children = { LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight, BorderPadding = new Borders(32.0f, 0.0f, 0.0f, 0.0f) }
            };
            performanceCategoryBox.AddChild(fpsLimitBox);

            // Ties the row to the checkbox's selection state through its selection controller.
            limitFps.ComponentToggles[fpsLimitBox] = new SelectionStateToggle(limitFps.SelectionController, true);

            // Starts from _fpsLimitValue, so it shows 100 when the window had no limit.
            var limitFpsNumber = new TextEditField(TextEditField.Style.CharacterLimited) { Text = _fpsLimitValue.ToString(),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Graphics/LimitFpsNumberTip") }
            };
            fpsLimitBox.AddChild(limitFpsNumber);
            limitFpsNumber.Width = 50.0f;
            // Restricts typing to unsigned decimal characters, so a negative sign cannot be
            // entered.
            limitFpsNumber.TextEditController.CharFilter = Halfling.Input.CharFilters.UnsignedDecimal;
            // Every edit re-parses the text but leaves it unchanged. Unparseable text, such as an
            // empty field, stores 100, and values under the minimum are raised: "12" stores 30
            // while the field still shows 12.
            limitFpsNumber.TextChanged += (a, b) => {
                if(!float.TryParse(limitFpsNumber.Text, out float newValue)) {
                    newValue = DEFAULT_FPS_LIMIT;
                }
                _fpsLimitValue = Mathx.Max(newValue, MIN_FPS_LIMIT);
            };
            // When focus leaves, the field shows the stored value, so "12" becomes 30 and an empty
            // field becomes 100.
            limitFpsNumber.FocusController.Defocused += (a, b) => {
                limitFpsNumber.Text = _fpsLimitValue.ToString();
            };
            fpsLimitBox.AddChild(new Label { TextProvider = Strings.KeyString("Settings/Graphics/LimitFpsNumber"), AutoSize = { AutoWidthMode = AutoSizeMode.AutoGrow } });

            #endregion

            #region Preferences Section
            var preferencesCategoryBox = CreateCategoryBox(page, Strings.KeyString("Settings/Graphics/PreferencesLbl"));

            var screenShake = new ToggleButton(ToggleButton.Style.CheckBox) {
                TextProvider = Strings.KeyString("Settings/Graphics/ScreenShake"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Graphics/ScreenShakeTip") },
                Height = 32.0f,
                IsSelected = _screenShake
            };
            preferencesCategoryBox.AddChild(screenShake);

            screenShake.SelectionChanged += (a, b) => {
                _screenShake = screenShake.IsSelected;
            };

            var backgroundGrid = new ToggleButton(ToggleButton.Style.CheckBox) {
                TextProvider = Strings.KeyString("Settings/Graphics/BackgroundGrid"),
                ToolTips = { TextProvider = Strings.KeyString("Settings/Graphics/BackgroundGridTip") },
                Height = 32.0f,
                IsSelected = _backgroundGrid
            };
            preferencesCategoryBox.AddChild(backgroundGrid);

            backgroundGrid.SelectionChanged += (a, b) => {
                _backgroundGrid = backgroundGrid.IsSelected;
            };

            #endregion

            // Subscribed after the other handlers on these events, which update the lists and
            // selections that the DPI check reads.
            windowMode.ListBox.SelectionManager.WidgetSelected += updateDpiModes;
            fullscreenResolution.ListBox.SelectionManager.WidgetSelected += updateDpiModes;
            monitor.ListBox.SelectionManager.WidgetSelected += updateDpiModes;
            // Subscribes through WeakEventHandler by event name, so resizes and mode changes of
            // the window itself also re-run the DPI check.
            WeakEventHandler.Subscribe(App.Window, "ResizedOrModeChanged", new EventHandler<EventArgs>(updateDpiModes), false);

            // Adds location tweens to the children of the page and of each category box, so layout
            // shifts caused by hiding or showing boxes are animated.
            WidgetRules.AddChildrenLocationTweens(page.Children);
            WidgetRules.AddChildrenLocationTweens(displayCategoryBox.Children);
            WidgetRules.AddChildrenLocationTweens(performanceCategoryBox.Children);
            WidgetRules.AddChildrenLocationTweens(preferencesCategoryBox.Children);
        }

        /// <summary>
        /// A null index means the window's current monitor. Modes narrower or shorter than the
        /// minimum window size are dropped, and the rest are sorted in reverse of ScreenMode's own
        /// ordering. If nothing is left, the unfiltered modes are logged and an empty list is
        /// returned, which callers guard against with Count checks.
        /// </summary>
        private static List<ScreenMode> GetMonitorScreenModes(int? monitorIndex = null) {
            var screenModes = new List<ScreenMode>(App.Window.GetMonitorScreenModes(monitorIndex ?? App.Window.MonitorIndex));
            screenModes.RemoveAll(res => res.Width < App.Window.MinWholeWindowSize.X || res.Height < App.Window.MinWholeWindowSize.Y);
            screenModes.Sort((sm1, sm2) => sm2.CompareTo(sm1));

            if (screenModes.Count == 0) {
                Logger.Log("No screen modes above minimum resolution. Available modes: ");
                foreach (var sm in App.Window.GetMonitorScreenModes(monitorIndex ?? App.Window.MonitorIndex)) {
                    Logger.Log("\t" + sm.ToString());
                }
            }

            return screenModes;
        }
    }
}
