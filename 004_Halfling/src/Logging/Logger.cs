using System;
using System.IO;
using System.Text;
using Halfling.IO;

namespace Halfling.Logging;

/// <summary>
/// The application log. Every line goes to the console, to the log file once one is set, and to
/// <see cref="History"/>, which error reports and feedback attach.
/// </summary>
public static class Logger {
    private static readonly object s_lock = new object();
    private static readonly StringBuilder s_history = new StringBuilder();
    private static StreamWriter? s_writer;
    private static AbsolutePath? s_logFile;

    /// <summary>
    /// The file the log is written to, or null when it goes to the console only. Setting it
    /// creates (or truncates) the file and writes the history logged so far to it, so lines
    /// logged before the file was known are not lost.
    /// </summary>
    public static AbsolutePath? LogFile {
        get {
            lock (s_lock) {
                return s_logFile;
            }
        }
        set {
            lock (s_lock) {
                s_writer?.Dispose();
                s_writer = null;
                s_logFile = value;
                if (value == null)
                    return;

                System.IO.Directory.CreateDirectory(value.Directory);
                s_writer = new StreamWriter(new FileStream(value, FileMode.Create, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
                s_writer.AutoFlush = true;
                s_writer.Write(s_history.ToString());
            }
        }
    }

    /// <summary>
    /// Everything logged since start, one line each.
    /// </summary>
    public static string History {
        get {
            lock (s_lock) {
                return s_history.ToString();
            }
        }
    }

    /// <summary>
    /// Logs a line to the console, the log file and the history.
    /// </summary>
    public static void Log(string message) {
        Write(message, Console.Out);
    }

    /// <summary>
    /// Logs an error line: the same as <see cref="Log"/>, but marked, and to standard error.
    /// </summary>
    public static void LogError(string message) {
        Write("ERROR: " + message, Console.Error);
    }

    /// <summary>
    /// Replaces the user's profile folder in the text with a placeholder, so reports sent out do
    /// not carry the user's account name. Both slash forms are replaced, ignoring case.
    /// </summary>
    public static void CensorUserFolderIn(StringBuilder text) {
        string userFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (string.IsNullOrEmpty(userFolder))
            return;

        string censored = text.ToString()
            .Replace(userFolder, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase)
            .Replace(userFolder.Replace('\\', '/'), "%USERPROFILE%", StringComparison.OrdinalIgnoreCase)
            .Replace(userFolder.Replace('/', '\\'), "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        text.Clear().Append(censored);
    }

    private static void Write(string message, TextWriter console) {
        string line = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + message;
        lock (s_lock) {
            s_history.AppendLine(line);
            console.WriteLine(line);
            try {
                s_writer?.WriteLine(line);
            } catch (IOException) {
                // A full or vanished disk must not take the game down through its log; the line
                // stays in the history and on the console.
            }
        }
    }
}
