/*
 * Checks a remote version file for a newer release, shows the update choices to the player, and
 * can download the installer and launch it on exit. CheckForNewVersion reads the version file
 * through DownloadVersionInfo and offers a three-button dialog. Choosing download hands the URL to
 * DownloadAndInstall, which is not awaited, so the check returns while the download runs behind a
 * DownloadProgressUI. The static properties keep the outcome of the last check.
 * DownloadVersionInfo also sets the error flag and message that the no-update dialog reads
 * afterwards.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Halfling;

#nullable enable
namespace Garvetix;

static class AutoUpdater
{
    /// <summary>
    /// True after the last check found a version string other than the running one; it stays true
    /// even when the dialog was not shown.
    /// </summary>
    public static bool HasNewVersion { get; private set; }
    /// <summary>
    /// Reset at the start of every download attempt and set only when reading or parsing the
    /// version file throws.
    /// </summary>
    public static bool ErrorCheckingNewVersion { get; private set; }
    /// <summary>
    /// Taken from the optional fourth line of the version file; it stays null when that line is
    /// missing or the read fails.
    /// </summary>
    public static DateTime? NextUpdateAt { get; private set; }
    private static string? _errorMessage;

    /// <summary>
    /// Returns false when an update exists but the title screen or the settings dialog is not on
    /// top. It then returns true after the player answers, or whether an update exists when no
    /// dialog was needed.
    /// </summary>
    public static async Task<bool> CheckForNewVersion(string versionFileUrl, bool showNoUpdateMessage)
    {
        var (latestVersion, releaseNotesUrl, downloadUrl, nextUpdateAt) = await DownloadVersionInfo(versionFileUrl);
        // A null version, from a failed read or an empty file, counts as no update.
        HasNewVersion = latestVersion != null && latestVersion != "0.15.18";
        NextUpdateAt = nextUpdateAt;
        if (HasNewVersion)
        {
            Metrics.OnNewVersionDetected(latestVersion);
            // The loop only repeats after the release-notes button, so the player can read the
            // notes and then choose again.
            while (true)
            {
                // Rechecked on each pass because the top state may change while the notes are
                // open.
                if (App.Director.PeekState() is not (Gui.TitleScreen or Gui.SettingsConfig.SettingsDialog))
                    return false;
                var result = await Halfling.Gui.Dialogs.ThreeButtonDialog.Show(
                    Localization.Strings.GetText("VersionCheck/NewVersionMsg"),
                    Localization.Strings.GetText("VersionCheck/DownloadInstall"),
                    Localization.Strings.GetText("VersionCheck/ReleaseNotes"));
                switch (result)
                {
                    case Halfling.Gui.Dialogs.ThreeButtonDialog.DialogResponse.First:
                        Metrics.OnNewVersionDialogResponse(latestVersion, true);
                        // DownloadAndInstall is async void and is not awaited. The check finishes
                        // and returns true while the download continues.
                        DownloadAndInstall(new Uri(downloadUrl!));
                        break;
                    case Halfling.Gui.Dialogs.ThreeButtonDialog.DialogResponse.Second:
                        Paths.OpenUrl(releaseNotesUrl, true);
                        continue; //And then show the dialog again
                    case Halfling.Gui.Dialogs.ThreeButtonDialog.DialogResponse.Third:
                        Metrics.OnNewVersionDialogResponse(latestVersion, false);
                        break;
                }
                break;
            }
        }
        else if (showNoUpdateMessage)
        {
            // A version file that could not be read is an error, not the news that there is no update.
            await Halfling.Gui.Dialogs.OneButtonDialog.Show(ErrorCheckingNewVersion
                ? Localization.Strings.FormatText("VersionCheck/ErrorFmt", _errorMessage)
                : Localization.Strings.GetText("VersionCheck/NoUpdateMsg"));
        }

        return HasNewVersion;
    }

    /// <summary>
    /// Reads the version file line by line: the version, then the release-notes URL, then a
    /// download URL template whose {0} becomes the version, then an optional timestamp in
    /// round-trip format. For example, a template ending in setup-{0}.exe with version 1.2.0 gives
    /// setup-1.2.0.exe.
    /// </summary>
    private static async Task<(string? latestVersion, string? releaseNotesUrl, string? downloadUrl, DateTime? nextUpdateAt)> DownloadVersionInfo(string versionFileUrl)
    {
        string? latestVersion;
        string? releaseNotesUrl;
        string? downloadUrl;
        DateTime? nextUpdateAt = null;
        ErrorCheckingNewVersion = false;
        try
        {
            using var stream = await Halfling.Util.DownloadFileAsync(versionFileUrl);
            using var reader = new StreamReader(stream);
            latestVersion = await reader.ReadLineAsync();
            releaseNotesUrl = await reader.ReadLineAsync();
            downloadUrl = string.Format(await reader.ReadLineAsync()!, latestVersion);
            if (await reader.ReadLineAsync() is { } timeStr)
            {
                nextUpdateAt = DateTime.Parse(timeStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
            }
        }
        catch (Exception e)
        {
            latestVersion = null;
            releaseNotesUrl = null;
            downloadUrl = null;
            ErrorCheckingNewVersion = true;
            _errorMessage = e.Message;
        }

        return (latestVersion, releaseNotesUrl, downloadUrl, nextUpdateAt);
    }

    /// <summary>
    /// Pushes a progress dialog and downloads the installer into the AppData folder. After a
    /// successful download it asks for confirmation, then queues the installer to run on exit and
    /// closes the app.
    /// </summary>
    private static async void DownloadAndInstall(Uri downloadUrl)
    {
        var progressUI = new DownloadProgressUI();
        App.Director.PushState(progressUI);
        var cancelSource = new CancellationTokenSource();
        // The Cancel button cancels the token, and the download is expected to end with
        // TaskCanceledException.
        progressUI.Canceled += (_, _) => cancelSource.Cancel();
        string? filepath;
        try
        {
            filepath = GetDownloadFilepath(downloadUrl);
            await Halfling.Util.DownloadFileAsync(downloadUrl, filepath, cancelSource.Token, progressUI);
        }
        catch (TaskCanceledException)
        {
            // A cancel only removes the dialog and shows no error.
            App.Director.PopState(progressUI);
            return;
        }
        catch (Exception e)
        {
            App.Director.PopState(progressUI);
            Halfling.Gui.Dialogs.OneButtonDialog.Show(Localization.Strings.FormatText("VersionCheck/ErrorFmt", e.Message));
            Halfling.Logging.Logger.LogError(e.ToString());
            return;
        }

        // The installer path is recorded in Settings.DeleteFileOnStartup before the confirmation,
        // so it is set even if the player declines.
        if (filepath != null)
            Settings.DeleteFileOnStartup = filepath;
        App.Director.PopState(progressUI);
        var result = await Halfling.Gui.Dialogs.TwoButtonDialog.Show(
            Localization.Strings.GetText("VersionCheck/ConfirmInstall"));
        if (result == Halfling.Gui.Dialogs.TwoButtonDialog.DialogResponse.First)
        {
            Halfling.Logging.Logger.Log("Auto-update running installer:");
            Halfling.Logging.Logger.Log($"\tInstaller path: {filepath}");
            var assemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)!;
            Halfling.Logging.Logger.Log($"\tAssembly path: {assemblyPath}");
            // The install directory is the parent of the folder that holds the running assembly.
            var installDir = Path.GetFullPath(Path.Combine(assemblyPath, ".."));
            Halfling.Logging.Logger.Log("\tInstall directory: " + installDir);
            // Passes the installer path, the upgrade arguments with the quoted install directory,
            // and the installer's own folder as the working directory.
            GameApp.FileToRunOnExit = (filepath, $"/upgrade /DIR=\"{installDir}\"", Path.GetDirectoryName(filepath)!);
            App.Director.Exit();
        }
    }

    /// <summary>
    /// The file name comes from the last segment of the URL path, and the folder is created first
    /// if it is missing.
    /// </summary>
    private static string? GetDownloadFilepath(Uri downloadUrl)
    {
        string filename = Path.GetFileName(downloadUrl.LocalPath);
        var downloadDir = App.Platform.GetSpecialFolder(Halfling.Platforms.SpecialFolder.AppData);
        Directory.CreateDirectory(downloadDir);
        return downloadDir/filename;
    }

    /// <summary>
    /// Shows a modal progress dialog with a label, a bar and a Cancel button, and takes byte counts
    /// as an IProgress target.
    /// </summary>
    class DownloadProgressUI : Halfling.Gui.Dialogs.DialogBase, IProgress<(long downloaded, long total)>
    {
        public event EventHandler<EventArgs>? Canceled;

        private readonly Halfling.Gui.Label _progressLbl;
        private readonly Halfling.Gui.ProgressBar _progressBar;
        private readonly Halfling.Gui.Button _cancelButton;

        private long _bytesDownloaded;
        private long _bytesTotal;

        public DownloadProgressUI()
        {
            var topBox = new Halfling.Gui.LayoutBox
            {
                AnchorRect = Halfling.Gui.AnchorPresets.Center,
                X = -200, Width = 400,
                Y = -100, Height = 200,
                Children = { BorderPadding = new Halfling.Gui.Borders(10) },
            };
            AddChild(topBox);

            _progressLbl = new Halfling.Gui.Label
            {
                PercentileRect = new Halfling.Geometry.Rect(0, 0, 100, 35),
                TextRenderer = { XmlFormatting = true },
            };
            _progressLbl.Text = GetProgressText(0, 0, 0);
            topBox.AddChild(_progressLbl);

            _progressBar = new Halfling.Gui.ProgressBar
            {
                AnchorRect = new Halfling.Geometry.Rect(0, 0.45f, 1, 0),
                Left = 10, Right = -10,
                Top = -16, Bottom = 16,
            };
            topBox.AddChild(_progressBar);

            _cancelButton = new Halfling.Gui.Button
            {
                PercentileRect = new Halfling.Geometry.Rect(30, 70, 40, 25),
                TextProvider = Localization.Strings.KeyString("Misc/Cancel"),
                Hotkey = Garvetix.Input.Inputs.General.Cancel,
            };
            _cancelButton.Clicked += OnCanceled;
            topBox.AddChild(_cancelButton);

            RootWidget.BeforeFrameDraw += OnBeforeDraw;

            Gui.WidgetRules.AddDialogTweens(this);
        }

        /// <summary>
        /// Only stores the numbers. The label and bar read them on the next frame draw, so reports
        /// from any thread never touch widgets directly.
        /// </summary>
        public void Report((long downloaded, long total) progress)
        {
            _bytesDownloaded = progress.Item1;
            _bytesTotal = progress.Item2;
        }

        private void OnCanceled(object? sender, EventArgs e)
        {
            // Disables the button so a second click cannot raise Canceled again.
            _cancelButton.SelfInputActive = false;
            Canceled?.Invoke(this, EventArgs.Empty);
        }

        private void OnBeforeDraw(object? sender, EventArgs e)
        {
            // With an unknown or zero total the bar stays at 0. For 25,000,000 of 100,000,000
            // bytes, progress is 0.25 and the label shows 25 percent.
            float progress = _bytesTotal > 0 ? (float)_bytesDownloaded/_bytesTotal : 0;
            int percent = (int) (progress * 100);
            _progressLbl.Text = GetProgressText(percent, _bytesDownloaded, _bytesTotal);
            _progressBar.Value = progress;
        }

        private static string GetProgressText(int percent, long bytesDownloaded, long bytesTotal)
        {
            // Uses decimal megabytes, so 25,000,000 bytes shows as 25 MB.
            float mbDownloaded = bytesDownloaded/1000000f;
            float mbTotal = bytesTotal/1000000f;
            return Localization.Strings.FormatText(
                "VersionCheck/DownloadProgressFmt", percent, mbDownloaded, mbTotal);
        }
    }
}
