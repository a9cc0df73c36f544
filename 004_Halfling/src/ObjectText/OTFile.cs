using System;
using System.Collections.Generic;
using System.IO;
using Halfling.IO;

namespace Halfling.ObjectText
{
    /// <summary>
    /// The root of an ObjectText file: the group of its top-level members.
    /// </summary>
    public class OTFile : OTGroupNode
    {
        private static readonly Dictionary<string, OTFile> s_referencedFiles = new Dictionary<string, OTFile>(StringComparer.OrdinalIgnoreCase);

        private OTFormatter _formatter = OTFormatters.HumanReadable;

        /// <summary>
        /// An empty file, to be filled and saved.
        /// </summary>
        public OTFile()
        {
            Position = LineCharPosition.Initial;
        }

        /// <summary>
        /// Reads the file at <paramref name="filePath"/>.
        /// </summary>
        public OTFile(string filePath)
            : this(new AbsolutePath(filePath))
        {
        }

        public OTFile(AbsolutePath filePath)
            : this()
        {
            FilePath = filePath;
            using var reader = new StreamReader(filePath);
            OTParser.ParseFile(this, reader, filePath);
        }

        /// <summary>
        /// Reads ObjectText from <paramref name="reader"/>; <paramref name="filePath"/>, when given,
        /// is where the text came from (for messages and for paths to other files).
        /// </summary>
        public OTFile(TextReader reader, AbsolutePath? filePath = null)
            : this()
        {
            FilePath = filePath;
            OTParser.ParseFile(this, reader, filePath);
        }

        /// <summary>
        /// Reads ObjectText from the UTF-8 text of <paramref name="stream"/>, which is left open.
        /// </summary>
        public OTFile(Stream stream)
            : this()
        {
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true, 1024, leaveOpen: true);
            OTParser.ParseFile(this, reader, null);
        }

        public AbsolutePath? FilePath { get; set; }

        /// <summary>
        /// Lays the file out in the given style when written.
        /// </summary>
        public void Format(OTFormatter formatter)
        {
            _formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
        }

        /// <summary>
        /// The file's text.
        /// </summary>
        public string GetDefiningText()
        {
            return OTWriter.WriteFile(this, _formatter);
        }

        public void Save()
        {
            if (FilePath == null)
                throw new InvalidOperationException("The file has no path to be saved to.");
            System.IO.File.WriteAllText(FilePath, GetDefiningText());
        }

        public void SaveAs(string filePath)
        {
            FilePath = new AbsolutePath(filePath);
            Save();
        }

        /// <summary>
        /// The node at <paramref name="path"/> (names from the root), making the groups that are
        /// missing on the way.
        /// </summary>
        public IOTNode MakeAtPath(string path)
        {
            OTNode node = this;
            foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (name == "~" || name == "&")
                    continue;
                var group = OTGroupNode.Replace(node.Resolve());
                var child = group.GetChild(name, 0);
                if (child == null)
                {
                    child = new OTGroupNodeEx { Name = name };
                    group.LocalChildren.Add(child);
                }
                node = child;
            }
            return node.Resolve();
        }

        /// <summary>
        /// The file a "&lt;file&gt;" path names, relative to the folder of <paramref name="relativeTo"/>;
        /// each file is read once.
        /// </summary>
        internal static OTFile Load(string path, AbsolutePath? relativeTo)
        {
            var fullPath = relativeTo?.Directory != null && !System.IO.Path.IsPathRooted(path)
                ? new AbsolutePath(relativeTo.Directory, path)
                : new AbsolutePath(path);
            lock (s_referencedFiles)
            {
                if (!s_referencedFiles.TryGetValue(fullPath, out var file))
                {
                    file = new OTFile(fullPath);
                    s_referencedFiles.Add(fullPath, file);
                }
                return file;
            }
        }
    }
}
