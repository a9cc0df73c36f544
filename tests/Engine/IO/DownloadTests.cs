/*
 * Checks Util.DownloadFileAsync on local files, each test in a fresh temporary folder that a
 * finally block deletes even when an assertion fails. The first test reads a file through a file
 * URL, copies it by path into a MemoryStream, and expects FileNotFoundException for a missing
 * path. The second downloads file to file while collecting progress reports, then repeats with a
 * canceled token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Halfling;
using Halfling.IO;
using Xunit;

namespace Tests.Engine.IO;

public class DownloadTests
{
    [Fact]
    public async Task LocalFilesAreReadThroughFileUrlsAndPlainPaths()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // Ban lists and news can point at local files this way.
            AbsolutePath file = new AbsolutePath(dir) / "ban list.txt";
            File.WriteAllText(file, "player-1\nplayer-2\n");

            // The path is turned into its string form through FilePath to build the URL; the
            // returned stream is read whole and then disposed.
            using (var reader = new StreamReader(await Util.DownloadFileAsync("file://" + (string)(FilePath)file)))
                Assert.Equal("player-1\nplayer-2\n", reader.ReadToEnd());

            using var copy = new MemoryStream();
            await Util.DownloadFileAsync(file, copy);
            Assert.Equal(File.ReadAllBytes(file), copy.ToArray());

            await Assert.ThrowsAsync<FileNotFoundException>(() => Util.DownloadFileAsync(new AbsolutePath(dir) / "missing.txt"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task DownloadsIntoAFileReportProgressAndLeaveNothingWhenCanceled()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // The updater downloads its installer this way.
            AbsolutePath source = new AbsolutePath(dir) / "setup.exe";
            File.WriteAllBytes(source, new byte[200_000]);
            AbsolutePath target = new AbsolutePath(dir) / "download.exe";
            var reports = new List<(long downloaded, long total)>();
            await Util.DownloadFileAsync(new Uri((string)source), target, CancellationToken.None, new SyncProgress(reports));
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
            // The last report must be the full 200000 bytes out of a known total of 200000.
            Assert.Equal((200_000L, 200_000L), reports[^1]);

            // Deleting the target first means the File.Exists check below sees only what the
            // canceled call left behind.
            File.Delete(target);
            await Assert.ThrowsAsync<TaskCanceledException>(() => Util.DownloadFileAsync(new Uri((string)source), target, new CancellationToken(true)));
            Assert.False(File.Exists(target));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>Records each report at once (Progress&lt;T&gt; posts them later).</summary>
    private sealed class SyncProgress(List<(long, long)> reports) : IProgress<(long downloaded, long total)>
    {
        /// <summary>
        /// Adding on the calling thread means reports[^1] is already set when the download's await
        /// returns.
        /// </summary>
        public void Report((long downloaded, long total) value) => reports.Add(value);
    }
}
