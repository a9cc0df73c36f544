/*
 * Checks that assigning Logger.LogFile creates its missing logs folder and writes lines logged
 * before as well as after, that errors get an ERROR prefix, and that CensorUserFolderIn strips the
 * profile folder from text. LogFile is reset in finally so the static logger stops writing before
 * the folder is deleted.
 */
using System;
using System.IO;
using System.Text;
using Halfling.IO;
using Halfling.Logging;
using Xunit;

namespace Tests.Engine.Logging;

public class LoggerTests
{
    [Fact]
    public void LogFile_GetsEarlierHistoryAndLaterLines_AndReportsHideTheUserFolder()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // Each line carries the temp folder path, so it cannot match lines logged by other
            // tests.
            Logger.Log("before the file " + dir);
            Logger.LogFile = new AbsolutePath(dir) / "logs" / "log.txt";
            Logger.LogError("after the file " + dir);
            Logger.LogFile = null;

            string text = File.ReadAllText(new AbsolutePath(dir) / "logs" / "log.txt");
            Assert.Contains("before the file " + dir, text);
            Assert.Contains("ERROR: after the file " + dir, text);
            Assert.Contains("after the file " + dir, Logger.History);

            string user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var report = new StringBuilder("crash in " + user + "/game/save.dat");
            Logger.CensorUserFolderIn(report);
            Assert.DoesNotContain(user, report.ToString());
            Assert.EndsWith("/game/save.dat", report.ToString());
        }
        finally
        {
            Logger.LogFile = null;
            Directory.Delete(dir, true);
        }
    }
}
