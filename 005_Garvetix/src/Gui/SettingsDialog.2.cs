/*
 * Builds the graphics and audio pages of the settings dialog and writes gameplay choices back to
 * the global settings. Each settings group copies the current window and settings values into
 * private fields when it is created. CreateSettingsGui then builds widgets seeded from those
 * fields, and widget event handlers change only the fields as the user edits; for the audio and
 * gameplay groups, ApplySettings copies the fields into Settings. The graphics drop lists are
 * chained: the monitor choice refills the resolutions, the resolution choice refills the refresh
 * rates, and the window mode shows or hides the fullscreen boxes. Audio sliders play a looping
 * preview tone that stops looping once the click is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships.Parts.Commands;
using Garvetix.Ships.Parts.Commands.Formations;
using Garvetix.Ships.Parts.Commands.Targeting;
using Halfling;
using Halfling.Audio;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Animations;
using Halfling.Gui.Components.Data;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Data;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Events;
using Halfling.Input;
using Halfling.Logging;
using Halfling.Windows;
using Garvetix;

namespace Garvetix.Gui
{
    internal partial class SettingsDialog : DialogBase
    {
        private partial class GraphicsSettings : SettingsGroup
        {
            /// <summary>
            /// Only these modes get buttons, in this order, in the window mode drop list.
            /// WindowMode.None is never offered here, though the DPI handler further down still
            /// accepts it.
            /// </summary>
            private static readonly List<WindowMode> SELECTABLE_WINDOW_MODES = new List<WindowMode>
            {
                WindowMode.WindowedFullscreen,
                WindowMode.Fullscreen,
                WindowMode.Windowed
            };

            /// <summary>
            /// Each mode's label is looked up under "Settings/Graphics/" plus the enum name, so
            /// adding a mode here also needs a matching string key.
            /// </summary>
            private static readonly List<VSyncMode> SELECTABLE_VSYNC_MODES = new List<VSyncMode>
            {
                VSyncMode.Off,
                VSyncMode.FullFrameRate,
                VSyncMode.HalfFrameRate
            };

            /// <summary>
            /// DPI labels use the key "Settings/Graphics/DpiScale" plus the enum name. The handler
            /// on the DPI drop list can make individual buttons inactive for the current window
            /// size.
            /// </summary>
            private static readonly List<DpiScaleMode> SELECTABLE_DPI_MODES = new List<DpiScaleMode>()
            {
                DpiScaleMode.Dpi100,
                DpiScaleMode.Dpi150,
                DpiScaleMode.Dpi200
            };

            /// <summary>
            /// These initializers read the live window and settings state when the group is
            /// constructed, so the page opens on current values. Widget handlers later change only
            /// these copies.
            /// </summary>
            private WindowMode _windowMode = App.Window.WindowMode;
            private int _monitorIndex = App.Window.MonitorIndex;
            private ScreenMode _fullscreenMode = App.Window.FullScreenMode;
            private VSyncMode _vsyncMode = App.Window.VSync;
            private DpiScaleMode _dpiScaleMode = Settings.DpiScaleMode;
            private bool _lockCursor = Settings.LockCursor;
            /// <summary>
            /// An FPS limit of exactly 0 means no limit. For example, FpsLimit 0 gives enabled
            /// false and shows 100 in the number field; FpsLimit 60 gives enabled true with value
            /// 60.
            /// </summary>
            private bool _fpsLimitEnabled = !App.Window.FpsLimit.Equals(0f);
            private float _fpsLimitValue = App.Window.FpsLimit.Equals(0f) ? 100f : App.Window.FpsLimit;
            private bool _animateBackgrounds = Settings.AnimateBackgrounds;
            private bool _fancyParticles = Settings.FancyParticles;
            private bool _uncompressedTextures = Settings.UncompressedTextures;
            private bool _backgroundGrid = Settings.BackgroundGrid;
            private bool _screenShake = Settings.ScreenShake;

            /// <summary>
            /// The language in effect when the group was created. The language drop list loads a
            /// new language the moment it changes, so this keeps the earlier one.
            /// </summary>
            private LanguageInfo _originalLang = Strings.CurrentLanguage;

            /// <summary>
            /// Returns the monitor's screen modes, with modes below the minimum window size
            /// removed, in descending ScreenMode order. A null index means the monitor the window
            /// is on now. The modes are copied into a new list, so removing and sorting leave the
            /// window's own collection alone.
            /// </summary>
            private static List<ScreenMode> GetMonitorScreenModes(int? monitorIndex = null)
            {
                var sm = new List<ScreenMode>(App.Window.GetMonitorScreenModes(monitorIndex ?? App.Window.MonitorIndex));
                // A mode is dropped if either side is under the minimum. For example, with a
                // minimum of 1024x720, a 1280x600 mode goes because its height is too small.
                sm.RemoveAll(res => res.Width < App.Window.MinWholeWindowSize.X || res.Height < App.Window.MinWholeWindowSize.Y);
                // The comparer is reversed (sm2 against sm1), so the list runs from the
                // highest-ranked mode by CompareTo down to the lowest. Callers that take the first
                // entry get the top-ranked one.
                sm.Sort((sm1, sm2) => sm2.CompareTo(sm1));
                // When filtering leaves nothing, the unfiltered modes are written to the log for
                // diagnosis, and the empty list is still returned.
                if (sm.Count == 0)
                {
                    Logger.Log("No screen modes above minimum resolution. Available modes: ");
                    foreach (var screenMode in App.Window.GetMonitorScreenModes(monitorIndex ?? App.Window.MonitorIndex))
                        Logger.Log("\t" + screenMode);
                }
                return sm;
            }

            public override void CreateSettingsGui(ScrollBox page)
            {
                // The language selector appears only when more than one language is available.
                if (Garvetix.Localization.Strings.Languages.Count > 1)
                {
                    DropList language = new DropList();
                    // Pairs each language button in the list's children with a LanguageInfo value.
                    // The FuncBinding supplies the display name used as the button's text.
                    var languageBinding = new DataBinder<SelectableButton, LanguageInfo>(language.ListBox.Children, new FuncBinding<LanguageInfo, Text>(lang => lang.DisplayName));
                    var originalLang = Garvetix.Localization.Strings.CurrentLanguage;
                    foreach (var lang in Garvetix.Localization.Strings.Languages)
                    {
                        var btn = new SelectableButton();
                        btn.ColorFadeReference = ColorSets.Menu.Get("DialogButton");
                        var layout = new LayoutBox();
                        var name = new TextBox
                        {
                            AutoSizeMode = AutoSizeMode.Clip,
                            TextProvider = new StaticString(lang.DisplayName, new CosmoFont(Halfling.Graphics.Fonts.Monospaced, 20))
                        };
                        layout.AddChild(name);

                        // Names of languages that do not read left to right are wrapped in a
                        // bidirectional text provider, so they render in their own reading order.
                        if (lang.ReadingDirection != Halfling.Localization.ReadingDirection.LeftToRight)
                            name.TextProvider = BidiTextProvider.Create(name.TextProvider);

                        btn.ViewSetter = new ContainerViewSetter(layout);
                        language.ListBox.Children.Add(btn);
                    }
                    // Called after every button has been added, so the binding covers all of them.
                    languageBinding.CreateWidgetDataBinding();

                    language.SelectedWidget = languageBinding.GetWidgetForData(originalLang);
                    // A language change takes effect at once through LoadLanguage rather than
                    // being held in a field like the other graphics choices.
                    language.SelectedWidgetChanged += (a, b) =>
                    {
                        var lang = languageBinding.GetDataForWidget(language.SelectedWidget);
                        Strings.LoadLanguage(lang);
                    };
                    page.AddChild(UITools.WrapInLabeledBox(language, Strings.KeyString("Settings/Language"), labelLRPortion: 240f));
                }

                var windowMode = new DropList();
                // The enum name itself is the localization key, both for the binding text and for
                // the button labels below.
                var windowModeBinding = new DataBinder<SelectableButton, WindowMode>(windowMode.ListBox.Children, new FuncBinding<WindowMode, Text>(mode => Strings.KeyString(mode.ToString())));
                foreach (var mode in SELECTABLE_WINDOW_MODES)
                {
                    var btn = new SelectableButton();
                    btn.ColorFadeReference = ColorSets.Menu.Get("DialogButton");
                    var layout = new LayoutBox();
                    var label = new Label(Strings.KeyString(mode.ToString())) { AutoSizeMode = AutoSizeMode.Clip };
                    layout.AddChild(label);
                    btn.ViewSetter = new ContainerViewSetter(layout);
                    windowMode.ListBox.Children.Add(btn);
                }
                windowModeBinding.CreateWidgetDataBinding();

                // The initial selection comes from the live window mode. At construction this is
                // the same value held in _windowMode.
                windowMode.SelectedWidget = windowModeBinding.GetWidgetForData(App.Window.WindowMode);
                // This handler only records the choice. The handler further down, attached to the
                // same event, updates which boxes are visible.
                windowMode.SelectedWidgetChanged += (a, b) => _windowMode = windowModeBinding.GetDataForWidget(windowMode.SelectedWidget);
                page.AddChild(UITools.WrapInLabeledBox(windowMode, Strings.KeyString("Settings/Window"), labelLRPortion: 240f));

                var monitor = new DropList();
                // One button per monitor, labelled from 1: monitor index 0 shows as "1".
                for (int monitorIndex = 0; monitorIndex < Halfling.App.Window.MonitorCount; monitorIndex++)
                {
                    var btn = new SelectableButton();
                    btn.ColorFadeReference = ColorSets.Menu.Get("DialogButton");
                    var layout = new LayoutBox();
                    var label = new Label(Strings.KeyString("Settings/Graphics/MonitorName", (monitorIndex + 1).ToString())) { AutoSizeMode = AutoSizeMode.Clip };
                    layout.AddChild(label);
                    btn.ViewSetter = new ContainerViewSetter(layout);
                    monitor.ListBox.Children.Add(btn);
                }
                // The monitor is preselected by position, so the order of the children must match
                // monitor indices, and _monitorIndex must be below MonitorCount.
                monitor.SelectedWidget = monitor.ListBox.Children[_monitorIndex];

                // Distinct merges modes that share a resolution but differ in refresh rate. For
                // example, 1920x1080 at 60 and at 144 give one entry. The list is a data source,
                // so the drop list can be refilled when the monitor changes.
                var resolutions = new ListDataSource<IntVector2D>(GetMonitorScreenModes(_monitorIndex).Select(sm => sm.Resolution).Distinct());
                // With a data source, the drop list builds one button per resolution through this
                // factory instead of taking buttons added by hand.
                var fullscreenResolution = new DropList(resolutions, (res, b) =>
                {
                    var btn = new SelectableButton();
                    btn.ColorFadeReference = ColorSets.Menu.Get("DialogButton");
                    var layout = new LayoutBox();
                    var resStr = Strings.KeyString("Settings/Graphics/FullscreenResolutionString", res.X.ToString(), res.Y.ToString());
                    var label = new Label(resStr) { AutoSizeMode = AutoSizeMode.Clip };
                    layout.AddChild(label);
                    btn.ViewSetter = new ContainerViewSetter(layout);
                    return btn;
                });
                // The binding text uses the same key and arguments as the factory label, so each
                // value's text matches its button.
                var fullscreenResolutionBinding = new DataBinder<SelectableButton, IntVector2D>(fullscreenResolution.ListBox.Children, new FuncBinding<IntVector2D, Text>(res => Strings.KeyString("Settings/Graphics/FullscreenResolutionString", res.X.ToString(), res.Y.ToString())));
                fullscreenResolutionBinding.CreateWidgetDataBinding();
                
                // Keeps the stored fullscreen resolution if this monitor offers it; otherwise it
                // takes the first, top-ranked entry. An empty list yields the default IntVector2D
                // from FirstOrDefault.
                fullscreenResolution.SelectedWidget = fullscreenResolutionBinding.HasWidgetForData(_fullscreenMode.Resolution) ? fullscreenResolutionBinding.GetWidgetForData(_fullscreenMode.Resolution) : fullscreenResolutionBinding.GetWidgetForData(resolutions.FirstOrDefault());
                var fullscreenResolutionBox = UITools.WrapInLabeledBox(fullscreenResolution, Strings.KeyString("Settings/Graphics/FullscreenResolution"), labelLRPortion: 240f);
                // The resolution and refresh rate boxes start visible only when Fullscreen is the
                // selected window mode.
                fullscreenResolutionBox.SelfActive = windowMode.SelectedWidget == windowModeBinding.GetWidgetForData(WindowMode.Fullscreen);
                fullscreenResolutionBox.SelfTransitionActive = true;
                page.AddChild(fullscreenResolutionBox);

                // Offers only the refresh rates that the current monitor supports at the selected
                // resolution.
                var refreshRates = new ListDataSource<int>(GetMonitorScreenModes(_monitorIndex).Where(sm => sm.Resolution == fullscreenResolutionBinding.GetDataForWidget(fullscreenResolution.SelectedWidget)).Select(sm => sm.RefreshRate));
                var fullscreenRefreshRate = new DropList(refreshRates, (rr, b) =>
                {
                    var btn = new SelectableButton();
                    btn.ColorFadeReference = ColorSets.Menu.Get("DialogButton");
                    var layout = new LayoutBox();
                    var label = new Label(Strings.KeyString("Settings/Graphics/FullscreenRefreshRateHertz", rr.ToString())) { AutoSizeMode = AutoSizeMode.Clip };
                    layout.AddChild(label);
                    btn.ViewSetter = new ContainerViewSetter(layout);
                    return btn;
                });
                var fullscreenRefreshRateBinding = new DataBinder<SelectableButton, int>(fullscreenRefreshRate.ListBox.Children, new FuncBinding<int, Text>(rr => Strings.KeyString("Settings/Graphics/FullscreenRefreshRateHertz", rr.ToString())));
                fullscreenRefreshRateBinding.CreateWidgetDataBinding();
                // Writes the chosen rate into _fullscreenMode, skipping the update when no refresh
                // rate widget is selected.
                fullscreenRefreshRate.SelectedWidgetChanged += (a, b) =>
                {
                    if (fullscreenRefreshRate.SelectedWidget != null)
                        _fullscreenMode.RefreshRate = fullscreenRefreshRateBinding.GetDataForWidget(fullscreenRefreshRate.SelectedWidget);
                };
                // On a monitor change, this stores the new index, refills the resolutions for that
                // monitor and reselects one. If that changes the resolution selection, the
                // resolution handler below refills the refresh rates in turn.
                monitor.SelectedWidgetChanged += (a, b) =>
                {
                    _monitorIndex = monitor.ListBox.Children.IndexOf(monitor.SelectedWidget);
                    resolutions.Clear();
                    resolutions.AddRange(GetMonitorScreenModes(monitorIndex: _monitorIndex).Select(sm => sm.Resolution).Distinct());
                    fullscreenResolution.SelectedWidget = fullscreenResolutionBinding.HasWidgetForData(_fullscreenMode.Resolution) ? fullscreenResolutionBinding.GetWidgetForData(_fullscreenMode.Resolution) : fullscreenResolutionBinding.GetWidgetForData(resolutions.FirstOrDefault());
                };
                fullscreenResolution.SelectedWidgetChanged += (a, b) =>
                {
                    // Reads the monitor from the drop list itself; after the monitor handler has
                    // run, this equals _monitorIndex.
                    var monitorIndex = monitor.ListBox.Children.IndexOf(monitor.SelectedWidget);
                    var resolution = fullscreenResolutionBinding.GetDataForWidget(fullscreenResolution.SelectedWidget);
                    _fullscreenMode.Resolution = resolution;
                    refreshRates.Clear();
                    refreshRates.AddRange(GetMonitorScreenModes(monitorIndex: monitorIndex).Where(sm => sm.Resolution == resolution).Select(sm => sm.RefreshRate));
                    // Keeps the current refresh rate if the new resolution supports it; otherwise
                    // it selects the last rate in the refilled list.
                    fullscreenRefreshRate.SelectedWidget = fullscreenRefreshRateBinding.HasWidgetForData(_fullscreenMode.RefreshRate) ? fullscreenRefreshRateBinding.GetWidgetForData(_fullscreenMode.RefreshRate) : fullscreenRefreshRateBinding.GetWidgetForData(refreshRates.Last());
                };
                // Same choice for the initial selection, but LastOrDefault gives the default int
                // when the list is empty.
                fullscreenRefreshRate.SelectedWidget = fullscreenRefreshRateBinding.HasWidgetForData(_fullscreenMode.RefreshRate) ? fullscreenRefreshRateBinding.GetWidgetForData(_fullscreenMode.RefreshRate) : fullscreenRefreshRateBinding.GetWidgetForData(refreshRates.LastOrDefault());
                var fullscreenRefreshRateBox = UITools.WrapInLabeledBox(fullscreenRefreshRate, Strings.KeyString("Settings/Graphics/FullscreenRefreshRate"), labelLRPortion: 240f);
                fullscreenRefreshRateBox.SelfActive = windowMode.SelectedWidget == windowModeBinding.GetWidgetForData(WindowMode.Fullscreen);
                fullscreenRefreshRateBox.SelfTransitionActive = true;
                page.AddChild(fullscreenRefreshRateBox);

                var fullscreenMonitorBox = UITools.WrapInLabeledBox(monitor, Strings.KeyString("Settings/Graphics/FullscreenMonitor"), labelLRPortion: 240f);
                // The monitor box is shown for both fullscreen modes and hidden only for Windowed.
                fullscreenMonitorBox.SelfActive = windowMode.SelectedWidget != windowModeBinding.GetWidgetForData(WindowMode.Windowed);
                fullscreenMonitorBox.SelfTransitionActive = true;
                page.AddChild(fullscreenMonitorBox);

                var vSync = new DropList();
                var vSyncBinding = new DataBinder<SelectableButton, VSyncMode>(vSync.ListBox.Children, new FuncBinding<VSyncMode, Text>(mode => Strings.KeyString("Settings/Graphics/" + mode.ToString())));
                foreach (var mode in SELECTABLE_VSYNC_MODES)
                {
                    var btn = new SelectableButton();
                    btn.ColorFadeReference = ColorSets.Menu.Get("DialogButton");
                    var layout = new LayoutBox();
                    var label = new Label(Strings.KeyString("Settings/Graphics/" + mode.ToString())) { AutoSizeMode = AutoSizeMode.Clip };
                    layout.AddChild(label);
                    btn.ViewSetter = new ContainerViewSetter(layout);
                    vSync.ListBox.Children.Add(btn);
                }
                vSyncBinding.CreateWidgetDataBinding();

                // Seeded from the field snapshot; each change is stored straight back into
                // _vsyncMode.
                vSync.SelectedWidget = vSyncBinding.GetWidgetForData(_vsyncMode);
                vSync.SelectedWidgetChanged += (a, b) => _vsyncMode = vSyncBinding.GetDataForWidget(vSync.SelectedWidget);
                page.AddChild(UITools.WrapInLabeledBox(vSync, Strings.KeyString("Settings/Graphics/VSync"), labelLRPortion: 240f));

                var dpiMode = new DropList();
                var dpiModeBinding = new DataBinder<SelectableButton, DpiScaleMode>(dpiMode.ListBox.Children, new FuncBinding<DpiScaleMode, Text>(mode => Strings.KeyString("Settings/Graphics/DpiScale" + mode.ToString())));
                foreach (var mode in SELECTABLE_DPI_MODES)
                {
                    var btn = new SelectableButton();
                    btn.ColorFadeReference = ColorSets.Menu.Get("DialogButton");
                    var layout = new LayoutBox();
                    var label = new Label(Strings.KeyString("Settings/Graphics/DpiScale" + mode.ToString())) { AutoSizeMode = AutoSizeMode.Clip };
                    layout.AddChild(label);
                    btn.ViewSetter = new ContainerViewSetter(layout);
                    dpiMode.ListBox.Children.Add(btn);
                }
                dpiModeBinding.CreateWidgetDataBinding();

                // Seeded from Settings.DpiScaleMode, the same value that _dpiScaleMode held at
                // construction.
                dpiMode.SelectedWidget = dpiModeBinding.GetWidgetForData(Settings.DpiScaleMode);
                dpiMode.SelectedWidgetChanged += (a, b) => _dpiScaleMode = dpiModeBinding.GetDataForWidget(dpiMode.SelectedWidget);
                page.AddChild(UITools.WrapInLabeledBox(dpiMode, Strings.KeyString("Settings/Graphics/DpiScale"), labelLRPortion: 240f));

                var lockCursor = new ToggleButton();
                lockCursor.IsSelected = _lockCursor;
                lockCursor.TextProvider = Strings.KeyString("Settings/Graphics/LockCursor");
                // Each toggle copies its selected state into the matching field; nothing reaches
                // Settings from this handler.
                lockCursor.Toggled += (a, b) => _lockCursor = lockCursor.IsSelected;
                page.AddChild(lockCursor); 

                // This is the second handler on the window mode event, next to the one that stores
                // _windowMode. It updates which boxes are visible from the new mode.
                windowMode.SelectedWidgetChanged += (a, b) =>
                {
                    var newSelectedMode = windowModeBinding.GetDataForWidget(windowMode.SelectedWidget);

                    fullscreenResolutionBox.SelfActive     = newSelectedMode == WindowMode.Fullscreen;
                    fullscreenRefreshRateBox.SelfActive    = newSelectedMode == WindowMode.Fullscreen;
                    fullscreenMonitorBox.SelfActive        = newSelectedMode != WindowMode.Windowed;
                    // In Fullscreen the lock cursor toggle stops taking input, but its stored
                    // value is kept as it was.
                    lockCursor.SelfInputActive             = newSelectedMode != WindowMode.Fullscreen;
                };

                var animateBackgrounds = new ToggleButton();
                animateBackgrounds.IsSelected = _animateBackgrounds;
                animateBackgrounds.TextProvider = Strings.KeyString("Settings/Graphics/AnimateBackgrounds");
                animateBackgrounds.Toggled += (a, b) => _animateBackgrounds = animateBackgrounds.IsSelected;
                page.AddChild(animateBackgrounds);

                var fancyParticles = new ToggleButton();
                fancyParticles.IsSelected = _fancyParticles;
                fancyParticles.TextProvider = Strings.KeyString("Settings/Graphics/FancyParticles");
                fancyParticles.Toggled += (a, b) => _fancyParticles = fancyParticles.IsSelected;
                page.AddChild(fancyParticles);

                var uncompressedTextures = new ToggleButton();
                uncompressedTextures.IsSelected = _uncompressedTextures;
                uncompressedTextures.TextProvider = Strings.KeyString("Settings/Graphics/UncompressedTextures");
                uncompressedTextures.Toggled += (a, b) => _uncompressedTextures = uncompressedTextures.IsSelected;
                page.AddChild(uncompressedTextures);

                var limitFps = new ToggleButton();
                limitFps.IsSelected = _fpsLimitEnabled;
                limitFps.TextProvider = Strings.KeyString("Settings/Graphics/LimitFps");
                // The toggle only switches the limit on or off; the limit value comes from the
                // number field that shares its grid row.
                limitFps.Toggled += (a, b) => _fpsLimitEnabled = limitFps.IsSelected;
                
                var limitFpsNumber = new TextEditField
                {
                    MaxLines = 1,
                    LineInput = (TextEditField tb, string line) => float.TryParse(line, out var val),
                    Text = ""+_fpsLimitValue
                };
                limitFpsNumber.WrappedWidget.TextProvider = Strings.KeyString("Misc/Empty");
                // Reparses the text on every change. Text that does not parse falls back to
                // DEFAULT_FPS_LIMIT, and the result is then raised to at least MIN_FPS_LIMIT. For
                // example, "abc" gives the default, and a number below the minimum becomes the
                // minimum.
                limitFpsNumber.TextChanged += (a, b) =>
                {
                    if (!float.TryParse(limitFpsNumber.Text, out _fpsLimitValue))
                        _fpsLimitValue = DEFAULT_FPS_LIMIT;
                    _fpsLimitValue = Mathx.Max(_fpsLimitValue, MIN_FPS_LIMIT);
                };
                // On losing focus, the text is rewritten from the stored value, so the field shows
                // the fallback or clamped number that was actually kept.
                limitFpsNumber.LostFocus += (a, b) => limitFpsNumber.Text = "" + _fpsLimitValue;
                var grid = new GridLayoutBox(2, 1, 1);
                var simpleBox = new SimpleBox();
                simpleBox.SetBoundView(limitFpsNumber, true);
                simpleBox.BorderView = WhiteBorder.Default;
                grid.AddChild(limitFps, simpleBox);
                
                page.AddChild(grid);

                var screenShake = new ToggleButton();
                screenShake.IsSelected = _screenShake;
                screenShake.TextProvider = Strings.KeyString("Settings/Graphics/ScreenShake");
                screenShake.Toggled += (a, b) => _screenShake = screenShake.IsSelected;
                page.AddChild(screenShake);

                var backgroundGrid = new ToggleButton();
                backgroundGrid.IsSelected = _backgroundGrid;
                backgroundGrid.TextProvider = Strings.KeyString("Settings/Graphics/BackgroundGrid");
                backgroundGrid.Toggled += (a, b) => _backgroundGrid = backgroundGrid.IsSelected;
                page.AddChild(backgroundGrid);

                // Attached to the DPI drop list, this checks every DPI button against the size the
                // window would have in the selected window mode. Windowed uses the current window
                // size, WindowedFullscreen uses the chosen monitor's desktop size, and Fullscreen
                // uses the chosen resolution, or that monitor's desktop size when no resolution is
                // selected.
                dpiMode.SelectedWidgetChanged += (sender, widgetEventArgs) => {
                    foreach (var dpiButton in dpiMode.ListBox.Children)
                    {
                        var mode = dpiModeBinding.GetDataForWidget(dpiButton);
                        switch (windowModeBinding.GetDataForWidget(windowMode.SelectedWidget))
                        {
                            case WindowMode.None:
                            case WindowMode.Windowed:
                                dpiButton.SelfInputActive = Settings.IsDpiScaleAllowedForResolution(mode, App.Window.Size);
                                break;
                            case WindowMode.WindowedFullscreen:
                                var index   = monitor.ListBox.Children.IndexOf(monitor.SelectedWidget);
                                dpiButton.SelfInputActive = Settings.IsDpiScaleAllowedForResolution(mode, App.Window.GetMonitorDesktopBounds(index).Size);
                                break;
                            case WindowMode.Fullscreen:
                                var res = fullscreenResolution.SelectedWidget != null ? fullscreenResolutionBinding.GetDataForWidget(fullscreenResolution.SelectedWidget) : 
                                    App.Window.GetMonitorDesktopBounds(monitor.ListBox.Children.IndexOf(monitor.SelectedWidget)).Size;
                                dpiButton.SelfInputActive = Settings.IsDpiScaleAllowedForResolution(mode, res);
                                break;
                            // Any window mode not listed above throws.
                            default: throw new ArgumentOutOfRangeException();
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Holds the master, effects and interface volumes and plays a preview tone while a slider
        /// is dragged.
        /// </summary>
        private class AudioSettings : SettingsGroup
        {
            /// <summary>
            /// Copied from Settings when the group is created; the sliders change only these
            /// copies.
            /// </summary>
            private float _masterVolume = Settings.MasterVolume;
            private float _effectsVolume = Settings.EffectsVolume;
            private float _interfaceVolume = Settings.InterfaceVolume;

            /// <summary>
            /// A single preview sound instance shared by all three sliders. It is retained while
            /// held here and released when it is replaced.
            /// </summary>
            private SoundInstance _volTone;

            /// <summary>
            /// Writes all three slider values to the global Settings together.
            /// </summary>
            public override void ApplySettings()
            {
                Settings.MasterVolume = _masterVolume;
                Settings.EffectsVolume = _effectsVolume;
                Settings.InterfaceVolume = _interfaceVolume;
            }

            public override void CreateSettingsGui(ScrollBox page)
            {
                // Each volume slider runs from 0 to 1 in steps of 0.1, with a fixed 28 pixel
                // paddle.
                var masterVolume = new ScrollBar(ScrollBar.Direction.Horizontal);
                masterVolume.ToolTips.TextProvider = Strings.KeyString("Settings/Audio/MasterVolTip");
                masterVolume.MinValue = 0f;
                masterVolume.MaxValue = 1f;
                masterVolume.PageSize = 0.1f;
                masterVolume.IncrementAmount = 0.1f;
                masterVolume.Value = _masterVolume;
                masterVolume.Paddle.RectController.PaddleSizeMode = PaddleSizeMode.FixedPixelSize;
                masterVolume.Paddle.RectController.PaddlePixelSize = 28f;
                page.AddChild(UITools.WrapInLabeledBox(masterVolume, Strings.KeyString("Settings/Audio/MasterVol"), labelLRPortion: 35f, labelWidth: 32f));
                masterVolume.ValueChanged += (a, b) =>
                {
                    _masterVolume = masterVolume.Value;
                    // The master preview plays at the master value itself.
                    PlayVolumeTone(masterVolume.Value, GameApp.Rules.Menus.MasterVolumeAdjustSound, page);
                };

                var effectsVolume = new ScrollBar(ScrollBar.Direction.Horizontal);
                effectsVolume.ToolTips.TextProvider = Strings.KeyString("Settings/Audio/EffectsVolTip");
                effectsVolume.MinValue = 0f;
                effectsVolume.MaxValue = 1f;
                effectsVolume.PageSize = 0.1f;
                effectsVolume.IncrementAmount = 0.1f;
                effectsVolume.Value = _effectsVolume;
                effectsVolume.Paddle.RectController.PaddleSizeMode = PaddleSizeMode.FixedPixelSize;
                effectsVolume.Paddle.RectController.PaddlePixelSize = 28f;
                page.AddChild(UITools.WrapInLabeledBox(effectsVolume, Strings.KeyString("Settings/Audio/EffectsVol"), labelLRPortion: 35f, labelWidth: 32f));
                effectsVolume.ValueChanged += (a, b) =>
                {
                    _effectsVolume = effectsVolume.Value;
                    // The preview volume is the effects value times the master value, so a setting
                    // of 0.5 with master at 0.8 plays at 0.4.
                    PlayVolumeTone(effectsVolume.Value * masterVolume.Value, GameApp.Rules.Menus.EffectsVolumeAdjustSound, page);
                };

                var interfaceVolume = new ScrollBar(ScrollBar.Direction.Horizontal);
                interfaceVolume.ToolTips.TextProvider = Strings.KeyString("Settings/Audio/InterfaceVolTip");
                interfaceVolume.MinValue = 0f;
                interfaceVolume.MaxValue = 1f;
                interfaceVolume.PageSize = 0.1f;
                interfaceVolume.IncrementAmount = 0.1f;
                interfaceVolume.Value = _interfaceVolume;
                interfaceVolume.Paddle.RectController.PaddleSizeMode = PaddleSizeMode.FixedPixelSize;
                interfaceVolume.Paddle.RectController.PaddlePixelSize = 28f;
                page.AddChild(UITools.WrapInLabeledBox(interfaceVolume, Strings.KeyString("Settings/Audio/InterfaceVol"), labelLRPortion: 35f, labelWidth: 32f));
                interfaceVolume.ValueChanged += (a, b) =>
                {
                    _interfaceVolume = interfaceVolume.Value;
                    // Scaled by the master volume in the same way as the effects preview.
                    PlayVolumeTone(interfaceVolume.Value * masterVolume.Value, GameApp.Rules.Menus.InterfaceVolumeAdjustSound, page);
                };
            }

            /// <summary>
            /// Either starts a new looping tone or adjusts the one already playing. A handler on
            /// the page's BeforeFrameInput turns looping off once the UI click is no longer held,
            /// so the tone finishes its current play and stops.
            /// </summary>
            private void PlayVolumeTone(float volume, Sound sound, ScrollBox page)
            {
                // Declared as null first so the lambda can refer to itself and unsubscribe.
                EventHandler<EventArgs> stopLoopOnRelease = null;
                stopLoopOnRelease = (sender, e) =>
                {
                    // While the click is still held, the tone keeps looping; after release,
                    // looping stops and the handler removes itself, so it runs only until one
                    // release.
                    if (Inputs.General.UIClick) return;
                    _volTone.Loop = false;
                    page.BeforeFrameInput -= stopLoopOnRelease;
                };

                // A new instance is needed when there is none, when the old one has stopped, or
                // when another slider's sound is asked for.
                if (_volTone == null || _volTone.IsStopped || _volTone.Sound != sound)
                {
                    if (_volTone != null)
                    {
                        // The old tone is stopped if it is still playing, and Release balances the
                        // Retain taken when it was started.
                        if (!_volTone.IsStopped) _volTone.Stop();
                        _volTone.Release();
                    }
                    // Played in the Unscaled group with looping on, at the volume the caller
                    // passed.
                    _volTone = App.Audio.Play(sound, AudioGroups.Unscaled, volume, loop: true);
                    _volTone.Retain();

                    // Each new tone gets its own release watcher.
                    page.BeforeFrameInput += stopLoopOnRelease;
                }
                else
                {
                    // The same tone keeps playing at the new volume. Only if looping was already
                    // turned off by a release is it looped again and the watcher added again, so a
                    // tone that is still looping never gets a second handler.
                    _volTone.Volume = volume;
                    if (!_volTone.Loop)
                    {
                        _volTone.Loop = true;
                        page.BeforeFrameInput += stopLoopOnRelease;
                    }
                }
            }
        }
        
        private partial class GameplaySettings : SettingsGroup
        {
            /// <summary>
            /// Copies every gameplay choice held in this group's fields into the global Settings,
            /// one property per field.
            /// </summary>
            public override void ApplySettings()
            {
                Settings.AllowShipDeselection = _allowShipDeselection;
                Settings.ShowAdvancedCommands = _showAdvancedCommands;
                Settings.CtrlSelectsParts = _ctrlSelectsParts;
                Settings.AdHocFormations = _adHocFormations;
                Settings.EnableCollisionAvoidance = _enableCollisionAvoidance;
                Settings.BreakFormationToAttack = _breakFormationToAttack;
                Settings.AutoFtlJump = _autoFtlJump;
                Settings.AlwaysShowCommandWidgets = _alwaysShowCommandWidgets;
                Settings.PreferShipRelativeAttackAngle = _preferShipRelativeAttackAngle;
                Settings.PreferWorldRelativeFollowAngle = _preferWorldRelativeFollowAngle;
                Settings.DirectControlEnableWeapons = _directControlEnableWeapons;
                Settings.DirectControlAimAssist = _directControlAimAssist;
                Settings.DirectControlAutoBrake = _directControlAutoBrake;
                Settings.DirectControlAutoFaceCursor = _directControlAutoFaceCursor;
                Settings.ShowOnShipIndicators = _showOnShipIndicators;
                Settings.ShowSelectedPartStatusBars = _showSelectedPartStatusBars;
                Settings.ShowZoomedOutBlibs = _showZoomedOutBlips;
                Settings.ShowOffScreenBlips = _showOffScreenBlips;
                Settings.PingNearbyEnemies = _pingNearbyEnemies;
                Settings.PartToolTips = _partToolTips;
            }
        }
    }
}
