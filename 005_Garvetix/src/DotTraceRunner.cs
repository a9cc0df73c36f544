/*
 * Starts the DotTrace profiler as an external process that attaches to the running game and saves
 * timeline snapshots in a Garvetix folder beside the profiler executable, each named with the
 * current time. GetDotTracePath tries a file named dottrace.exe first and otherwise asks the user
 * to pick one, and a null result stops Attach before anything is launched. After launch, holding
 * the tilde/backtick key starts collection through the profiler API and releasing it saves what
 * was collected.
 */
using static Halfling.App;
using Halfling;
using Halfling.IO;
using Halfling.Logging;
using JetBrains.Profiler.Api;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Garvetix;

static class DotTraceRunner
{
    public static void Attach()
    {
        AbsolutePath path = GetDotTracePath();
        if (path == null)
            return;

        Logger.Log($"DotTrace.exe located at path {path}");

        int gameProcessID = Process.GetCurrentProcess().Id;

        // We issue an absolute path so that the data files end up where we expect.
        AbsolutePath snapshotPath = new AbsolutePath(path.Directory / "Garvetix" / $"snapshot {DateTime.Now:yyyy-MM-dd HH_mm_ss}.dtt");
        Directory.CreateDirectory(snapshotPath.Directory);
        
        ProcessStartInfo startInfo = new ProcessStartInfo();
        startInfo.FileName = path;
        // The current process ID tells the profiler which process to attach to, and --use-api
        // leaves the start and stop of collection to the MeasureProfiler calls below.
        startInfo.Arguments = $"attach \"--save-to={snapshotPath}\" --profiling-type=Timeline {gameProcessID} --use-api";
        Process.Start(startInfo);

        // DotTrace doesn't support attaching only at certain times, as of 4/30/2024. Looks like we
        // need to go through the JetBrains API.
        // https://github.com/JetBrains/dotTrace-HOWTOs/blob/master/Profiler_API.md [Nov 2023]

        // API:
        // https://github.com/JetBrains/dotTrace-HOWTOs/blob/master/Data/ProfilerAPI/JetBrains.Profiler.Api.dll [Nov 2023]
        // https://www.jetbrains.com/help/profiler/Profiler_API_Startup_Checks.html
        // https://www.jetbrains.com/help/profiler/Profiler_API_Introduction.html#controlling-profiling-time
        // https://www.jetbrains.com/help/profiler/Profiler_API_Introduction.html#narrowing-profiling-scope

        App.Keyboard.ViTildeBacktick.Pressed += (a, b) => MeasureProfiler.StartCollectingData();
        // Each release saves the data gathered since the matching press, so several key presses
        // give several saved spans.
        App.Keyboard.ViTildeBacktick.Released += (a, b) => MeasureProfiler.SaveData();
    }

    private static AbsolutePath GetDotTracePath()
    {
        AbsolutePath path = new AbsolutePath("dottrace.exe");
        if (File.Exists(path))
            return path;
        
        OpenFileDialog dialog = new OpenFileDialog();
        dialog.Filter = "DotTrace.exe|dottrace.exe";
        dialog.RestoreDirectory = true;
        // Cancelling the dialog returns null, which makes Attach return without starting the
        // profiler.
        if (dialog.ShowDialog() == DialogResult.OK)
            return new AbsolutePath(dialog.FileName);
        else
            return null;
    }
}
