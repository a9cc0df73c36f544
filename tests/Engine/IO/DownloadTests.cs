using System.IO;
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
            // The lobby server points its ban list at a local file this way.
            AbsolutePath file = new AbsolutePath(dir) / "ban list.txt";
            File.WriteAllText(file, "player-1\nplayer-2\n");

            Assert.Equal("player-1\nplayer-2\n", await Util.DownloadStringAsync("file://" + (string)(FilePath)file));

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
}
