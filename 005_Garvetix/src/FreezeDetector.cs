/*
 * Watches for game freezes from a background thread and, when one is found, logs a stack listing
 * of every managed thread. The game calls OnNotFrozen to refresh a timestamp shared under a lock.
 * The watcher thread checks it every second and treats ten seconds without a refresh as a freeze.
 * To get the listing, it launches another copy of the executable with --freezelog, this process's
 * ID and an anonymous pipe handle, then copies every line read from the pipe into the log.
 * WriteFreezeLogToAnonPipe takes that same ID and handle pair and writes GetFreezeLog's ClrMD
 * thread dump into the pipe.
 */
using static Halfling.App;
using Halfling.IO;
using Halfling.Logging;
using Microsoft.Diagnostics.Runtime;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace Garvetix;

class FreezeDetector
{
    private static readonly TimeSpan FREEZE_TIMEOUT = TimeSpan.FromSeconds(10);

    public FreezeDetector()
    {
        // Starting the clock here gives the game ten seconds before its first OnNotFrozen call is
        // needed.
        _lastNotFrozen = DateTime.Now;

        Thread thread = new Thread(FreezeCheckThread);
        // As a background thread it does not keep the process alive when the game exits.
        thread.IsBackground = true;
        thread.Start();
    }

    DateTime _lastNotFrozen;
    /// <summary>
    /// _stop is read without the lock, and the loop only sees it at its next check, up to about a
    /// second after Stop.
    /// </summary>
    bool _stop;

    public void OnNotFrozen()
    {
        lock (this)
        {
            _lastNotFrozen = DateTime.Now;
        }
    }

    public void Stop()
    {
        _stop = true;
    }

    public static string GetFreezeLog(int processID)
    {
        StringBuilder sb = new StringBuilder();

        // The target process is attached with suspension on, so its threads are paused while their
        // stacks are read; only the first CLR found in it is inspected.
        using (DataTarget dataTarget = DataTarget.AttachToProcess(processID, true))
        using (ClrRuntime runtime = dataTarget.ClrVersions[0].CreateRuntime())
        {
            foreach (ClrThread thread in runtime.Threads)
            {
                sb.AppendLine($"ManagedThreadId: {thread.ManagedThreadId}, OSThreadId: {thread.OSThreadId}, IsAlive: {thread.IsAlive}, IsBackground: {thread.IsBackground}");

                int lineNum = 0;
                foreach (ClrStackFrame frame in thread.EnumerateStackTrace(false))
                {
                    sb.AppendLine($"  | {frame.Method}");
                    lineNum++;
                    // Each thread's listing stops after 100 frames, which bounds the log size for
                    // deep stacks.
                    if (lineNum >= 100)
                        break;
                }
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns the first process named Garvetix that is not this one, or null when there is none;
    /// with several, enumeration order decides which is returned.
    /// </summary>
    public static int? GetOtherGarvetixProcessID()
    {
        int currentProcessID = Process.GetCurrentProcess().Id;

        foreach (Process process in Process.GetProcessesByName("Garvetix"))
        {
            if (process.Id != currentProcessID)
                return process.Id;
        }

        return null;
    }

    public static void WriteFreezeLogToFile(int processID, string filename)
    {
        Console.WriteLine($"Getting freezelog for process {processID}...");
        string freezeLog = GetFreezeLog(processID);
        Console.WriteLine("Writing freezelog to " + filename + "...");
        // File.WriteAllText replaces any existing file at filename.
        File.WriteAllText(filename, freezeLog);
        Console.WriteLine("Done!");
    }

    public static void WriteFreezeLogToAnonPipe(int processID, string clientHandle)
    {
        string freezeLog = GetFreezeLog(processID);

        using (AnonymousPipeClientStream pipeClient = new AnonymousPipeClientStream(PipeDirection.Out, clientHandle))
        using (StreamWriter writer = new StreamWriter(pipeClient))
        {
            // Disposing the writer flushes it and closes the pipe, which gives the reading side
            // its end of stream.
            writer.Write(freezeLog);
        }
    }

    void FreezeCheckThread()
    {
        while (!_stop)
        {
            DateTime lastNotFrozen;
            lock (this)
            {
                lastNotFrozen = _lastNotFrozen;
            }

            TimeSpan freezeTime = DateTime.Now - lastNotFrozen;
            // If the last refresh was at 12 s and it is now 22 s, the 10 s elapsed meets the
            // timeout and the freeze is reported.
            if (freezeTime >= FREEZE_TIMEOUT)
            {
                Logger.Log($"Game froze for longer than {FREEZE_TIMEOUT.TotalSeconds} seconds! Freezelog follows...");
                using (Process process = Process.GetCurrentProcess())
                {
                    process.Refresh();
                    Logger.Log($"Memory usage at time of freeze detection: {process.PrivateMemorySize64:n0}");
                }

                try
                {
                    using (AnonymousPipeServerStream server = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable))
                    {
                        string[] args = Environment.GetCommandLineArgs();
                        // The executable to launch is the first command-line argument's name with
                        // .exe, in that argument's directory.
                        string exeDir = Path.GetDirectoryName(args[0]);
                        string exeName = Path.GetFileNameWithoutExtension(args[0]) + ".exe";
                        string consolePath = Path.Combine(exeDir, exeName);
                        // Elsewhere than on Windows the executable is the process's own: the
                        // dotnet host is given the game's assembly first.
                        string hostArgs = "";
                        if (!OperatingSystem.IsWindows())
                        {
                            consolePath = Environment.ProcessPath;
                            if (Path.GetFileNameWithoutExtension(consolePath) == "dotnet")
                                hostArgs = $"\"{args[0]}\" ";
                        }
                        int currentProcessID = Process.GetCurrentProcess().Id;
                        Process.Start(consolePath, $"{hostArgs}--freezelog {currentProcessID} \"{server.GetClientHandleAsString()}\"");
                        
                        // Releasing this process's copy of the client handle lets the read loop
                        // see end of stream once the child closes its end; otherwise ReadLine
                        // would keep waiting.
                        server.DisposeLocalCopyOfClientHandle();

                        using (StreamReader reader = new StreamReader(server))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                Logger.Log(line);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Log("Exception trying to get freezelog: " + e);
                }

                lock (this)
                {
                    // MaxValue makes the elapsed time negative, so a freeze is reported once and
                    // reporting resumes only after OnNotFrozen resets the timestamp.
                    _lastNotFrozen = DateTime.MaxValue;
                }
            }

            // With one check per second, a freeze is caught between 10 and about 11 seconds after
            // the last refresh.
            Thread.Sleep(1000);
        }
    }
}
