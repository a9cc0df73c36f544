/*
 * Builds the miscellaneous page of the settings screen and holds the user's edits until they are
 * applied. Each field copies a live value from Settings or App.Director when the tab is
 * constructed. CreateSettingsGui builds widgets that start from those fields, and their event
 * handlers write user choices back into them. HasChanges compares the fields with the live values,
 * and ApplySettings copies them over. Two buttons act at once rather than waiting for
 * ApplySettings: the update check writes the version check mode and starts a check, and the
 * tutorial reset clears stored tutorial page states after confirmation.
 */
using System;
using System.Collections.Generic;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;

namespace Garvetix.Gui.SettingsConfig;

internal class MiscSettings : SettingsTab
{
    /// <summary>
    /// These lists set which entries the version check drop list shows and in what order. Every
    /// value listed needs a case in the widget factory below, where an unhandled mode throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static readonly List<VersionCheckMode> SELECTABLE_VERSION_CHECK_MODES = new List<VersionCheckMode> {
        VersionCheckMode.Off,
        VersionCheckMode.Stable,
        VersionCheckMode.Unstable
    };

    /// <summary>
    /// Screenshot formats shown in the drop list, in this order. A value left out of the factory's
    /// switch would produce a ListItem with no text, because that switch has no default case.
    /// </summary>
    private static readonly List<ImageFileFormat> SELECTABLE_SCREENSHOT_FORMATS = new List<ImageFileFormat> {
        ImageFileFormat.Jpeg,
        ImageFileFormat.Png,
        ImageFileFormat.Bmp
    };

    /// <summary>
    /// Debug modes shown in the FPS drop list. As with the screenshot formats, the factory switch
    /// has no default case.
    /// </summary>
    private static readonly List<DebugMode> SELECTABLE_DEBUG_MODES = new List<DebugMode> {
        DebugMode.Off,
        DebugMode.OneCorner,
        DebugMode.All
    };

    #region settings state
    /// <summary>
    /// Each field starts equal to its live value, so a newly built tab reports no changes until a
    /// widget handler alters a field.
    /// </summary>
    private VersionCheckMode _versionCheckMode = Settings.VersionCheckMode;

    private bool _showNewsOnStartup = Settings.ShowNewsOnStartup;
    private bool _showNewsAlerts = Settings.ShowNewsAlerts;

    private bool _autoDisableMods = Settings.AutoDisableMods;
    private bool _pauseOnLostFocus = Settings.AutoPauseOnLostFocus;
    private bool _cycleMenuBackground = Settings.CycleMainMenuBackground;

    /// <summary>
    /// Debug mode is read from App.Director rather than Settings, and ApplySettings writes it back
    /// to the same place.
    /// </summary>
    private DebugMode _debugMode = App.Director.DebugMode;
    private ImageFileFormat _screenshotFormat = Settings.DefaultScreenshotFormat;
    private bool _enableMetrics = Settings.EnableMetrics;

    private bool _showTutorials = Settings.ShowTutorials;
    #endregion

    /// <summary>
    /// Returns true as soon as any buffered field differs from its live value. Toggling a checkbox
    /// on and then off again makes the field equal to the live value once more, so that alone
    /// reports no change.
    /// </summary>
    public override bool HasChanges()
    {
        return _versionCheckMode != Settings.VersionCheckMode
               || _showNewsOnStartup != Settings.ShowNewsOnStartup
               || _showNewsAlerts != Settings.ShowNewsAlerts
               || _autoDisableMods != Settings.AutoDisableMods
               || _pauseOnLostFocus != Settings.AutoPauseOnLostFocus
               || _cycleMenuBackground != Settings.CycleMainMenuBackground
               || _debugMode != App.Director.DebugMode
               || _screenshotFormat != Settings.DefaultScreenshotFormat
               || _enableMetrics != Settings.EnableMetrics
               || _showTutorials != Settings.ShowTutorials;
    }

    /// <summary>
    /// Copies every buffered field into the live store without checking which ones changed. The
    /// fields are not reset afterwards, so a later HasChanges compares them against the values just
    /// written.
    /// </summary>
    public override void ApplySettings()
    {
        Settings.VersionCheckMode = _versionCheckMode;

        Settings.ShowNewsOnStartup = _showNewsOnStartup;
        Settings.ShowNewsAlerts = _showNewsAlerts;

        Settings.AutoDisableMods = _autoDisableMods;
        Settings.AutoPauseOnLostFocus = _pauseOnLostFocus;
        Settings.CycleMainMenuBackground = _cycleMenuBackground;

        App.Director.DebugMode = _debugMode;
        Settings.DefaultScreenshotFormat = _screenshotFormat;
        Settings.EnableMetrics = _enableMetrics;

        Settings.ShowTutorials = _showTutorials;
    }

    public override void CreateSettingsGui(ScrollBox page)
    {
        // Three category boxes are made against the page in this order: updates, tutorials, other.
        // Each later receives its own widgets.
        var updateCatBox = CreateCategoryBox(page, Strings.KeyString("Settings/Misc/UpdatesLbl"));

        var versionCheckMode = new DropList
        {
            ToolTips = { TextProvider = Strings.KeyString("Settings/Misc/VersionCheckModeLblTip") }
        };

        // BindToData builds one ListItem per entry through the factory lambda. The returned
        // binding then maps both ways: from a mode to its widget for the initial selection, and
        // from the selected widget back to a mode in the handler.
        var versionCheckModeBinding = versionCheckMode.ListBox.Children.BindToData(SELECTABLE_VERSION_CHECK_MODES,
            mode =>
            {
                var widget = new ListItem();

                switch (mode)
                {
                    case VersionCheckMode.Off:
                        widget.TextProvider = Strings.KeyString("Settings/Misc/VersionCheckMode/Off");
                        widget.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/VersionCheckMode/OffTip");
                        break;
                    case VersionCheckMode.Stable:
                        widget.TextProvider = Strings.KeyString("Settings/Misc/VersionCheckMode/Stable");
                        widget.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/VersionCheckMode/StableTip");
                        break;
                    case VersionCheckMode.Unstable:
                        widget.TextProvider = Strings.KeyString("Settings/Misc/VersionCheckMode/Unstable");
                        widget.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/VersionCheckMode/UnstableTip");
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
                }

                return widget;
            });

        // If the buffered mode has no item, Stable is shown instead. The field itself is not
        // changed, so until the user picks an entry, _versionCheckMode keeps the unlisted value
        // while the list displays Stable.
        versionCheckMode.SelectedWidget = versionCheckModeBinding.HasWidgetForData(_versionCheckMode)
            ? versionCheckModeBinding.GetWidgetForData(_versionCheckMode)
            : versionCheckModeBinding.GetWidgetForData(VersionCheckMode.Stable);

        updateCatBox.AddChild(
            UITools.WrapInLabeledBox(
                versionCheckMode,
                Strings.KeyString(("Settings/Misc/VersionCheckModeLbl"))
            )
        );

        // Updates the buffered mode only. The live setting changes in ApplySettings, or earlier if
        // the update check button is pressed.
        versionCheckMode.ListBox.SelectionManager.WidgetSelected += (_, _) =>
        {
            _versionCheckMode = versionCheckModeBinding.GetDataForWidget(versionCheckMode.SelectedWidget);
        };

        var checkForUpdateButton = new Button
        {
            Height = 32,
            TextProvider = Strings.KeyString("Settings/Misc/CheckForUpdate"),
            ToolTips = { TextProvider = Strings.KeyString("Settings/Misc/CheckForUpdateTip") }
        };

        var updateCheckBtnBox = UITools.WrapInLabeledBox(checkForUpdateButton);
        // The manual check button is hidden while the mode is Off, matching the click handler
        // below, which has no case for Off.
        updateCheckBtnBox.SelfActive = _versionCheckMode != VersionCheckMode.Off;
        updateCatBox.AddChild(updateCheckBtnBox);

        // Handlers on the same event run in the order they were subscribed. This one therefore
        // sees _versionCheckMode already updated by the handler above and shows or hides the
        // button for the new choice.
        versionCheckMode.ListBox.SelectionManager.WidgetSelected += (_, _) =>
        {
            updateCheckBtnBox.SelfActive = _versionCheckMode != VersionCheckMode.Off;
        };

        checkForUpdateButton.Clicked += async (_, _) =>
        {
            // Writes the chosen mode to the live setting before checking, even if the rest of the
            // tab is never applied, and HasChanges then sees this field as unchanged.
            Settings.VersionCheckMode = _versionCheckMode;

            // Stable reads version.txt and Unstable reads rc_version.txt, both relative to
            // Settings.ServicesUrl. Any other mode throws. That includes Off, for which the button
            // is hidden.
            switch (_versionCheckMode)
            {
                case VersionCheckMode.Stable:
                    await AutoUpdater.CheckForNewVersion(Settings.ServicesUrl + "version.txt", true);
                    break;
                case VersionCheckMode.Unstable:
                    await AutoUpdater.CheckForNewVersion(Settings.ServicesUrl + "rc_version.txt", true);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        };

        // Every toggle below follows the same pattern. It starts from its buffered field and
        // copies IsSelected back into that field on SelectionChanged. This one uses the default
        // style, while the news toggles use the check style.
        var autoDisableMods = new ToggleButton
        {
            TextProvider = Strings.KeyString("Settings/Misc/AutoDisableMods"),
            ToolTips = { TextProvider = Strings.KeyString("Settings/Misc/AutoDisableModsTip") },
            Height = 32,
            IsSelected = _autoDisableMods
        };
        updateCatBox.AddChild(autoDisableMods);

        autoDisableMods.SelectionChanged += (_, _) =>
        {
            _autoDisableMods = autoDisableMods.IsSelected;
        };

        var showNews = new ToggleButton(ToggleButton.Style.Check)
        {
            TextProvider = Strings.KeyString("Settings/Misc/ShowNews"),
            ToolTips = { TextProvider = Strings.KeyString("Settings/Misc/ShowNewsTip") },
            Height = 32,
            IsSelected = _showNewsOnStartup
        };
        updateCatBox.AddChild(showNews);

        showNews.SelectionChanged += (_, _) =>
        {
            _showNewsOnStartup = showNews.IsSelected;
        };

        var showAlerts = new ToggleButton(ToggleButton.Style.Check)
        {
            TextProvider = Strings.KeyString("Settings/Misc/ShowAlerts"),
            ToolTips = { TextProvider = Strings.KeyString("Settings/Misc/ShowAlertsTip") },
            Height = 32,
            IsSelected = _showNewsAlerts
        };
        updateCatBox.AddChild(showAlerts);

        showAlerts.SelectionChanged += (_, _) =>
        {
            _showNewsAlerts = showAlerts.IsSelected;
        };


        // The tutorials category holds the show-tutorials toggle and the reset button.
        var tutorialCatBox = CreateCategoryBox(page, Strings.KeyString("Settings/Misc/TutorialsLbl"));

        var showTutorials = new ToggleButton
        {
            TextProvider = Strings.KeyString("Settings/Misc/ShowTutorials"),
            ToolTips = { TextProvider = Strings.KeyString("Settings/Misc/ShowTutorialsTip") },
            Height = 32,
            IsSelected = _showTutorials
        };
        tutorialCatBox.AddChild(showTutorials);

        showTutorials.SelectionChanged += (_, _) =>
        {
            _showTutorials = showTutorials.IsSelected;
        };

        var resetTutorials = new Button
        {
            TextProvider = Strings.KeyString("Settings/Misc/ResetTutorials"),
            Height = 32
        };

        // Only the Left response clears the stored tutorial page states. Any other response
        // returns without touching them. The clear happens immediately, outside the ApplySettings
        // path, and HasChanges does not account for it.
        resetTutorials.Clicked += async (_, _) =>
        {
            var response = await TwoButtonDialog.Show(Strings.GetText("Settings/Misc/ConfirmResetTutorials"));
            if (response != TwoButtonDialog.DialogResponse.Left) return;
            Settings.TutorialPageStates.Clear();
        };

        tutorialCatBox.AddChild(resetTutorials);

        var othersCatBox = CreateCategoryBox(page, Strings.KeyString("Settings/Misc/OtherLbl"));

        var showFps = new DropList
        {
            ToolTips = { TextProvider = Strings.KeyString("Settings/Misc/ShowFpsTip") }
        };

        // Maps each debug mode to an FPS display label. Because there is no default case, an
        // unlisted mode would yield an empty ListItem instead of throwing.
        var showFpsBinding = showFps.ListBox.Children.BindToData(SELECTABLE_DEBUG_MODES,
            mode =>
            {
                var widget = new ListItem();
                switch (mode)
                {
                    case DebugMode.Off:
                        widget.TextProvider = Strings.KeyString("Settings/Misc/FpsNone");
                        widget.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/FpsNoneTip");
                        break;
                    case DebugMode.OneCorner:
                        widget.TextProvider = Strings.KeyString("Settings/Misc/FpsInCorner");
                        widget.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/FpsInCornerTip");
                        break;
                    case DebugMode.All:
                        widget.TextProvider = Strings.KeyString("Settings/Misc/FpsFollowsCursor");
                        widget.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/FpsFollowsCursorTip");
                        break;
                }

                return widget;
            });

        // Unlike the version check list, there is no fallback: if the current debug mode has no
        // item, nothing is selected.
        showFps.SelectedWidget = showFpsBinding.HasWidgetForData(_debugMode)
            ? showFpsBinding.GetWidgetForData(_debugMode)
            : null;

        othersCatBox.AddChild(
            UITools.WrapInLabeledBox(
                showFps,
                Strings.KeyString(("Settings/Misc/ShowFps"))
            )
        );

        // A null selection is ignored, so _debugMode keeps its current value until the user picks
        // an item.
        showFps.ListBox.SelectionManager.WidgetSelected += (_, _) =>
        {
            if (showFps.SelectedWidget != null)
                _debugMode = showFpsBinding.GetDataForWidget(showFps.SelectedWidget);
        };

        var screenshotFormat = new DropList
        {
            ToolTips = { TextProvider = Strings.KeyString("Settings/Misc/ScreenshotFormatTip") }
        };

        // Same binding pattern as the FPS list, applied to the three selectable screenshot
        // formats.
        var scrFormatBinding = screenshotFormat.ListBox.Children.BindToData(SELECTABLE_SCREENSHOT_FORMATS,
            mode =>
            {
                var widget = new ListItem();
                switch (mode)
                {
                    case ImageFileFormat.Jpeg:
                        widget.TextProvider = Strings.KeyString("Settings/Misc/Jpeg");
                        widget.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/JpegTip");
                        break;
                    case ImageFileFormat.Png:
                        widget.TextProvider = Strings.KeyString("Settings/Misc/Png");
                        widget.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/PngTip");
                        break;
                    case ImageFileFormat.Bmp:
                        widget.TextProvider = Strings.KeyString("Settings/Misc/Bmp");
                        widget.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/BmpTip");
                        break;
                }

                return widget;
            });


        // An unlisted current format leaves the list with no selection rather than picking a
        // default.
        screenshotFormat.SelectedWidget = scrFormatBinding.HasWidgetForData(_screenshotFormat)
            ? scrFormatBinding.GetWidgetForData(_screenshotFormat)
            : null;

        othersCatBox.AddChild(
            UITools.WrapInLabeledBox(
                screenshotFormat,
                Strings.KeyString(("Settings/Misc/ScreenshotFormat")),
                60
            )
        );

        // Skips a null selection, so _screenshotFormat is only replaced when an item is actually
        // chosen.
        screenshotFormat.ListBox.SelectionManager.WidgetSelected += (_, _) =>
        {
            if (screenshotFormat.SelectedWidget != null)
                _screenshotFormat = scrFormatBinding.GetDataForWidget(screenshotFormat.SelectedWidget);
        };


        // Placed in the "other" category, together with the metrics and menu background toggles.
        var pauseOnLostFocus = new ToggleButton(ToggleButton.Style.Check)
        {
            TextProvider = Strings.KeyString("Settings/Misc/LostFocusPause"),
            ToolTips = { TextProvider = Strings.KeyString("Settings/Misc/LostFocusPauseTip") },
            Height = 32,
            IsSelected = _pauseOnLostFocus
        };
        othersCatBox.AddChild(pauseOnLostFocus);

        pauseOnLostFocus.SelectionChanged += (_, _) =>
        {
            _pauseOnLostFocus = pauseOnLostFocus.IsSelected;
        };

        var sendMetrics = new ToggleButton(ToggleButton.Style.Check)
        {
            TextProvider = Strings.KeyString("Settings/Misc/SendMetrics"),
            ToolTips = { TextProvider = Strings.KeyString("Settings/Misc/SendMetricsTip") },
            Height = 32,
            IsSelected = _enableMetrics
        };
        othersCatBox.AddChild(sendMetrics);

        // Only changes the buffered flag. Settings.EnableMetrics takes the new value when
        // ApplySettings runs.
        sendMetrics.SelectionChanged += (_, _) =>
        {
            _enableMetrics = sendMetrics.IsSelected;
        };
        
        var cycleMenuBackground = new ToggleButton(ToggleButton.Style.Check)
        {
            TextProvider = Strings.KeyString("Settings/Misc/CycleMenuBackground"),
            ToolTips = { TextProvider = Strings.KeyString("Settings/Misc/CycleMenuBackgroundTip") },
            Height = 32,
            IsSelected = _cycleMenuBackground
        };
        othersCatBox.AddChild(cycleMenuBackground);

        // Like the other toggles, this handler runs on every SelectionChanged, so the field always
        // holds the toggle's latest state.
        cycleMenuBackground.SelectionChanged += (_, _) =>
        {
            _cycleMenuBackground = cycleMenuBackground.IsSelected;
        };

        // Called last, once every widget has been added to the page and to the three category
        // boxes. Tweens are added for the page's children and for each category box's children
        // separately.
        WidgetRules.AddChildrenLocationTweens(page.Children);
        WidgetRules.AddChildrenLocationTweens(updateCatBox.Children);
        WidgetRules.AddChildrenLocationTweens(tutorialCatBox.Children);
        WidgetRules.AddChildrenLocationTweens(othersCatBox.Children);
    }
}
