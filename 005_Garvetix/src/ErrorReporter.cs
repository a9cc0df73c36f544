/*
 * Collects diagnostics after exceptions, multiplayer desyncs and failed game or ship loads, and
 * posts them as a multipart form to error_report.php on the services URL. Every public entry point
 * first calls ShouldReportErrors, which drops reports in developer mode, under a debugger, without
 * Steam, with altered data or mods, or on WINE. Attachments are a screenshot with the mouse
 * marked, a copy of AttachSavedGameOnCrash, the network recording and any extra AttachFilesOnCrash
 * entries. Each is gathered by a Try method that logs and skips it on failure. SendErrorReport
 * then adds the log history, censors the user folder and posts the report synchronously or
 * asynchronously.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Steamworks;
using Halfling;
using static Halfling.App;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.IO;
using Halfling.Logging;
using Halfling.ObjectBits;
using Halfling.Platforms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace Garvetix;

static class ErrorReporter
{
    /// <summary>
    /// When set, OnException saves this game into memory and attaches it as game.savedgame; null
    /// means no saved game goes with the report.
    /// </summary>
    public static GameRoot AttachSavedGameOnCrash { get; set; }
    /// <summary>
    /// Extra files for exception reports only; an entry named like a built-in attachment replaces
    /// it, because these are written after the others.
    /// </summary>
    public static List<(byte[] FileContent, string AttachedFilename)> AttachFilesOnCrash { get; }
        = [];

    public static void OnException(Exception e)
    {
        if (e == null) throw new ArgumentNullException(nameof(e));
        if (!ShouldReportErrors()) return;
        if (!ShouldReportException(e)) return;

        Dictionary<string, byte[]> attachFiles = new();

        if (TryGetScreenshot(out byte[] screenshotBytes))
            attachFiles.Add("screenshot.jpg", screenshotBytes);

        if (TryGetSavedGame(out byte[] savedGameBytes))
            attachFiles.Add("game.savedgame", savedGameBytes);

        if (TryGetRecordingFile(out byte[] recordingData, out string filename))
            attachFiles.Add(filename, recordingData);

        // The indexer is used instead of Add, so a duplicate name overwrites instead of throwing,
        // and the last list entry with a given name wins.
        foreach ((byte[] fileContents, string attachedFilename) in AttachFilesOnCrash)
            attachFiles[attachedFilename] = fileContents;

        // Passed false for asynchronous, so the post and its response complete on this thread
        // before OnException returns.
        SendErrorReport("EXCEPTION", e.ToString(), false, attachFiles);
    }

    // inputTick is the last input tick that we believe everyone had the same game state.
    public static void OnOutOfSync(bool isHost, bool isOriginalClient, int inputTick, bool desyncDebugging)
    {
        // Reports only from the original client with desync debugging on, and only for a desync at
        // or before input tick 5000; a desync found at tick 5001 returns here.
        if (!isOriginalClient || inputTick > 5000 || !desyncDebugging)
            return;

        if (!ShouldReportErrors())
            return;

        // Desync reports carry only the screenshot and recording, never a saved game or the extra
        // crash files.
        Dictionary<string, byte[]> attachFiles = new();

        if (TryGetScreenshot(out byte[] screenshotBytes))
            attachFiles.Add("screenshot.jpg", screenshotBytes);

        if (TryGetRecordingFile(out byte[] recordingData, out string filename))
            attachFiles.Add(filename, recordingData);

        string errorCode;
        // isHost is checked first, so a host that is also the original client is labelled HOST.
        if (isHost)
            errorCode = "OUT OF SYNC (HOST)";
        else if (isOriginalClient)
            errorCode = "OUT OF SYNC (ORIGINAL CLIENT)";
        else
            errorCode = "OUT OF SYNC (NON-ORIGINAL CLIENT)";

        SendErrorReport(errorCode, "Multiplayer game is out of sync!", true, attachFiles);
    }

    /// <summary>
    /// Load errors skip the out-of-memory filter, attach no files and are posted asynchronously.
    /// </summary>
    public static void OnLoadGameError(string gameName, Exception e)
    {
        if (e == null) throw new ArgumentNullException(nameof(e));
        if (!ShouldReportErrors()) return;

        SendErrorReport("LOAD GAME ERROR", e.ToString(), true);
    }

    public static void OnLoadShipError(string shipName, Exception e)
    {
        if (e == null) throw new ArgumentNullException(nameof(e));
        if (!ShouldReportErrors()) return;

        SendErrorReport("LOAD SHIP ERROR", e.ToString(), true);
    }

    private static bool ShouldReportErrors()
    {
        if (GameApp.IsDeveloperMode) return false;
        if (Debugger.IsAttached) return false;
        if (!Steam.IsInitialized) return false;

        // A failed data hash check or any loaded mod suppresses reports, so reports only come from
        // unmodified game data.
        if (!DataHasher.ValidateDataHash() || GameApp.Assets.HasMods)
            return false;

        if (GameApp.IsRunningOnWine)
        {
            Logger.Log("Is running on WINE. Exception will not be reported.");
            return false; // Let users diagnose and fix their own WINE issues.
        }

        return true;
    }

    private static bool ShouldReportException(Exception exception)
    {
        // OutOfMemoryException isn't any indication of a bug in the game. This exception gets sent a
        // ton, particularly by people purposely loading zip-bombs.

        // Disallow out-of-memory error reports from those with <4GB of system RAM, because they're
        // likely to post an enormous backlog of exceptions.
        
        PlatformExceptionType exceptionType = App.Platform.GetPlatformExceptionType(exception);
        bool IsOutOfMemoryException = exception is OutOfMemoryException || exceptionType == PlatformExceptionType.OutOfMemory;
        // Out-of-memory is detected as the managed exception or by the platform's classification.
        // The limit is 4,000,000,000 bytes: a machine with 3,900,000,000 bytes of RAM drops these
        // reports, and one with 8,000,000,000 sends them.
        if (IsOutOfMemoryException && App.Platform.GetSystemInfo().SystemRAM < 4000000000) // 4GB
            return false;

        return true;
    }

    /// <summary>
    /// As async void, callers cannot await this or see its failures. With asynchronous false the
    /// Result calls block, so no await is reached and the whole report is sent before the method
    /// returns.
    /// </summary>
    private static async void SendErrorReport(string errorType, string msg, bool asynchronous,
        Dictionary<string, byte[]> attachFiles = null)
    {
        // The message is the header line, a blank line, the text, a blank line, then the log
        // history.
        StringBuilder message = new StringBuilder("ERROR TYPE: " + errorType);
        message.AppendLine();
        message.AppendLine();
        message.AppendLine(msg);
        message.AppendLine();

        // Censoring runs after the log history is appended, so the header, message text and log
        // history are all censored here.
        message.Append(Logger.History);
        Logger.CensorUserFolderIn(message);

        try
        {
            using MultipartFormDataContent formData = new MultipartFormDataContent();
            formData.Add(new StringContent(message.ToString()), "message");
            if (attachFiles != null)
            {
                foreach ((string filename, byte[] fileBytes) in attachFiles)
                    formData.Add(new ByteArrayContent(fileBytes), filename, filename);
            }

            using HttpClient client = new HttpClient();
            HttpResponseMessage httpResult;
            if (asynchronous)
                httpResult = await client.PostAsync(Settings.ServicesUrl + "error_report.php", formData);
            else
                httpResult = client.PostAsync(Settings.ServicesUrl + "error_report.php", formData).Result;

            // The server's response body is only logged, and a failed status is logged without a
            // retry.
            if (httpResult.IsSuccessStatusCode)
            {
                string resultContent;
                if (asynchronous)
                    resultContent = await httpResult.Content.ReadAsStringAsync();
                else
                    resultContent = httpResult.Content.ReadAsStringAsync().Result;
                Logger.Log(resultContent);
            }
            else
            {
                Logger.Log("Error reporting error: " + httpResult.StatusCode);
            }
        }
        catch (Exception e)
        {
            // Failures while building or posting the form are logged here and not rethrown.
            Logger.Log(e.ToString());
        }
    }

    /// <summary>
    /// Captures the last rendered frame, draws a white crosshair at the mouse and encodes the frame
    /// as JPEG. Returns false when the window is minimized or when capture or encoding throws.
    /// </summary>
    private static bool TryGetScreenshot([MaybeNullWhen(false)] out byte[] screenshotBytes)
    {
        void _MarkMouseLocation(TextureData td)
        {
            IntVector2 mouseLoc = (IntVector2) App.Mouse.Location;
            // Each crosshair arm reaches 50 pixels either way, clamped to the image. With the
            // mouse at (20, 300) on a 1920x1080 frame, the horizontal line runs from x 0 to 70 and
            // the vertical line from y 250 to 350.
            int left = Mathx.Max(mouseLoc.X - 50, 0);
            int right = Mathx.Min(mouseLoc.X + 50, td.PixelSize.X - 1);
            int bottom = Mathx.Max(mouseLoc.Y - 50, 0);
            int top = Mathx.Min(mouseLoc.Y + 50, td.PixelSize.Y - 1);
            // A line is drawn only when the mouse's row or column lies inside the frame, so a
            // cursor outside the window leaves that axis unmarked.
            if (mouseLoc.Y >= 0 && mouseLoc.Y < td.PixelSize.Y - 1)
            {
                // Horizontal line
                for (int x = left; x <= right; x++)
                    td[x, mouseLoc.Y, 0] = IntColor.White;
            }
            if (mouseLoc.X >= 0 && mouseLoc.X < td.PixelSize.X - 1)
            {
                // Vertical line
                for (int y = bottom; y <= top; y++)
                    td[mouseLoc.X, y, 0] = IntColor.White;
            }
        }

        // A minimized window returns false without attempting a capture.
        if (App.Window.IsMinimized)
        {
            screenshotBytes = null;
            return false;
        }

        try
        {
            using (TextureData screenShot = App.Graphics.GetLastFrameScreenShot())
            {
                _MarkMouseLocation(screenShot);

                using (MemoryStream s = new MemoryStream())
                {
                    screenShot.SaveTo(s, ImageFileFormat.Jpg, 0);
                    screenshotBytes = s.ToArray();
                    return true;
                }
            }
        }
        catch (Exception e)
        {
            Logger.Log("Exception taking screenshot: " + e.Message);
            screenshotBytes = null;
            return false;
        }
    }

    private static bool TryGetSavedGame([MaybeNullWhen(false)] out byte[] savedGameBytes)
    {
        if (AttachSavedGameOnCrash == null)
        {
            savedGameBytes = null;
            return false;
        }

        try
        {
            using (MemoryStream s = new MemoryStream())
            {
                // The game is serialized into memory, not to disk; SaveTo's out value is
                // discarded.
                AttachSavedGameOnCrash.SaveTo(s, out _);
                savedGameBytes = s.ToArray();
                return true;
            }
        }
        catch (Exception e)
        {
            Logger.Log("Exception saving game: " + e.Message);
            savedGameBytes = null;
            return false;
        }
    }

    private static bool TryGetRecordingFile([MaybeNullWhen(false)] out byte[] recordingBytes,
        [MaybeNullWhen(false)] out string filename)
    {
        // Uses the first GameRoot among the director's states; with no game running there is no
        // recording to attach.
        GameRoot game = App.Director.States.OfType<GameRoot>().FirstOrDefault();
        if (game == null)
        {
            recordingBytes = null;
            filename = null;
            return false;
        }

        // The recording is closed first, so the whole file can be read.
        AbsolutePath path = game.NetManager.GetRecordingFile(closeFile: true);
        // A null path means there is no recording, and the method falls through to return false.
        if (path != null)
        {
            // Like the other Try methods, a read failure here is caught and logged.
            try
            {
                recordingBytes = File.ReadAllBytes(path);
                filename = path.Filename;
                return true;
            }
            catch (Exception e)
            {
                Logger.Log("Exception reading recording file: " + e.Message);
            }
        }

        // Reached when no recording path exists or reading the file failed.
        recordingBytes = null;
        filename = null;
        return false;
    }
}
