using System;
using System.IO;

namespace Halfling.IO;

/// <summary>
/// A fully resolved path: a relative path given to it is resolved against the current folder (or
/// against the folder given), and "." / ".." segments and doubled or trailing separators are gone,
/// so two spellings of one place compare equal.
/// </summary>
public class AbsolutePath : FilePath {
    public AbsolutePath(string path) : base(Resolve(path, null), true) { }

    public AbsolutePath(FilePath path) : base(Resolve(path ?? throw new ArgumentNullException(nameof(path)), null), true) { }

    /// <summary>
    /// The path <paramref name="relativePath"/> inside <paramref name="folder"/>. A rooted
    /// <paramref name="relativePath"/> stands for itself.
    /// </summary>
    public AbsolutePath(FilePath folder, string relativePath)
        : base(Resolve(relativePath ?? throw new ArgumentNullException(nameof(relativePath)),
            (folder ?? throw new ArgumentNullException(nameof(folder))).AbsolutePath), true) { }

    /// <summary>
    /// The folder holding this path, or null for a root.
    /// </summary>
    public new AbsolutePath? Directory {
        get {
            string? dir = GetDirectoryText(p_path);
            return dir == null ? null : new AbsolutePath(dir);
        }
    }

    /// <summary>
    /// Whether this path is <paramref name="folder"/> itself or lies anywhere below it.
    /// </summary>
    public bool IsSubPathOf(AbsolutePath folder) {
        if (folder is null)
            throw new ArgumentNullException(nameof(folder));

        if (Equals(folder))
            return true;

        string prefix = folder.p_path;
        char last = prefix[prefix.Length - 1];
        if (last != '/' && last != '\\')
            prefix += System.IO.Path.DirectorySeparatorChar;

        return p_path.StartsWith(prefix, s_comparison);
    }

    /// <summary>
    /// Whether <paramref name="name"/> can become a new file or folder in this folder: a valid
    /// file name, with nothing of that name here yet.
    /// </summary>
    public bool IsNewFileValid(string name) {
        if (!IsValidFileName(name))
            return false;

        string path = Combine(p_path, name);
        return !File.Exists(path) && !System.IO.Directory.Exists(path);
    }

    /// <summary>
    /// Appends a relative path. A rooted right side replaces the left.
    /// </summary>
    public static AbsolutePath operator /(AbsolutePath left, string right) {
        if (left is null)
            throw new ArgumentNullException(nameof(left));

        return new AbsolutePath(left, right);
    }

    public static explicit operator AbsolutePath(string? path) => path == null ? null! : new AbsolutePath(path);

    private static string Resolve(string path, AbsolutePath? folder) {
        string normalized = Normalize(path);
        string full = folder is null || IsRooted(normalized)
            ? System.IO.Path.GetFullPath(normalized)
            : System.IO.Path.GetFullPath(normalized, folder.p_path);
        return Normalize(full);
    }
}
