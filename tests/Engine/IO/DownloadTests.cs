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
            // Ban lists and news can point at local files this way.
            AbsolutePath file = new AbsolutePath(dir) / "ban list.txt";
            File.WriteAllText(file, "player-1\nplayer-2\n");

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
}
