/*
 * Checks how AbsolutePath and FilePath normalise, compare, combine, split and validate paths.
 * Every path starts under the full temp folder path, so it is absolute on any platform, and only
 * the last test touches the disk, in a temporary folder deleted in finally. Equality is checked
 * through Assert.Equal, ==, the string cast and a HashSet, so Equals, == and GetHashCode must
 * agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Halfling.IO;
using Xunit;

namespace Tests.Engine.IO;

public class PathTests
{
    static readonly string s_root = System.IO.Path.GetFullPath(System.IO.Path.GetTempPath());

    [Fact]
    public void SpellingsOfOnePlaceNormaliseToOnePath_AndCompareAndHashEqual()
    {
        var plain = new AbsolutePath(System.IO.Path.Combine(s_root, "saves", "game1.savedgame"));
        // The '.', the 'old/..' pair, the doubled slash and the trailing slash must all disappear.
        var messy = new AbsolutePath(s_root + "/saves/./old/..//game1.savedgame/");
        // Backslashes are taken as separators too, so this matches the plain spelling.
        var mixed = new AbsolutePath(s_root + "\\saves\\game1.savedgame");

        Assert.Equal(plain, messy);
        Assert.True(plain == mixed);
        Assert.Equal((string)plain, (string)messy);
        Assert.DoesNotContain(new string(System.IO.Path.DirectorySeparatorChar, 2), (string)messy);
        Assert.Contains(messy, new HashSet<AbsolutePath> { plain });

        // A relative path resolves against the current folder.
        Assert.Equal(new AbsolutePath(System.IO.Path.Combine(Environment.CurrentDirectory, "x.txt")), new AbsolutePath("x.txt"));
    }

    [Fact]
    public void CombiningAndSplitting_GiveTheExpectedParts()
    {
        var folder = new AbsolutePath(System.IO.Path.Combine(s_root, "ships"));
        AbsolutePath file = folder / "My Ship.ship.png";

        Assert.Equal(folder, file.Directory);
        Assert.Equal(file, new AbsolutePath(folder, "sub/../My Ship.ship.png"));
        Assert.Equal("My Ship.ship.png", file.Filename);
        // Only the last dot splits: 'My Ship.ship.png' gives 'My Ship.ship' and '.png', while
        // '.hidden' has no extension at all.
        Assert.Equal("My Ship.ship", file.FilenameWithoutExtension);
        Assert.Equal(".png", file.Extension);
        Assert.Equal("", (folder / ".hidden").Extension);

        // A rooted right side stands for itself.
        var elsewhere = new AbsolutePath(System.IO.Path.Combine(s_root, "other", "a.txt"));
        // A rooted right side replaces the folder instead of being appended to it.
        Assert.Equal(elsewhere, folder / (string)elsewhere);

        // A relative FilePath keeps leading ".." segments and combines without resolving.
        FilePath relative = (FilePath)"../data/./x.txt";
        Assert.Equal((FilePath)"../data/x.txt", relative);
        // Building an AbsolutePath from the folder and this relative path resolves the '..',
        // giving data/x.txt beside ships.
        Assert.Equal(new AbsolutePath(System.IO.Path.Combine(folder, "..", "data", "x.txt")), new AbsolutePath(folder, relative));
    }

    [Fact]
    public void IsSubPathOf_IncludesTheFolderItselfButNotASiblingWithTheSamePrefix()
    {
        var folder = new AbsolutePath(System.IO.Path.Combine(s_root, "lib", "fleet"));

        Assert.True(folder.IsSubPathOf(folder));
        Assert.True((folder / "a" / "b.ship.png").IsSubPathOf(folder));
        // fleet2 shares fleet's characters as a prefix but is a sibling, so the check must compare
        // whole segments.
        Assert.False(new AbsolutePath(System.IO.Path.Combine(s_root, "lib", "fleet2")).IsSubPathOf(folder));
        Assert.False(folder.Directory!.IsSubPathOf(folder));
    }

    [Fact]
    public void FileNameChecks_RejectWhatFileSystemsRefuse()
    {
        Assert.True(FilePath.IsValidFileName("Ship 1.ship.png"));
        Assert.False(FilePath.IsValidFileName("a/b"));
        Assert.False(FilePath.IsValidFileName("what?"));
        // A trailing dot and a reserved device name such as con, even with an extension, are
        // refused.
        Assert.False(FilePath.IsValidFileName("name."));
        Assert.False(FilePath.IsValidFileName("con.txt"));
        Assert.False(FilePath.IsValidFileName(" "));
        // A null character or an empty string makes the FilePath cast throw rather than yield a
        // path.
        Assert.Throws<ArgumentException>(() => (FilePath)"bad\0name");
        Assert.Throws<ArgumentException>(() => (FilePath)"");

        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var folder = new AbsolutePath(dir);
            File.WriteAllText(folder / "taken.txt", "");
            Directory.CreateDirectory(folder / "Fleet");

            // IsNewFileValid also looks at the disk: a name taken by a file or by a folder is
            // refused, as is one containing a colon.
            Assert.True(folder.IsNewFileValid("free.txt"));
            Assert.False(folder.IsNewFileValid("taken.txt"));
            Assert.False(folder.IsNewFileValid("Fleet"));
            Assert.False(folder.IsNewFileValid("a:b"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
