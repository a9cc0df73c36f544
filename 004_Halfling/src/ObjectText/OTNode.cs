using System;
using System.Collections.Generic;

namespace Halfling.ObjectText
{
    /// <summary>
    /// The base of every ObjectText node.
    /// </summary>
    public abstract class OTNode : IOTGroupedNode
    {
        private const int MaxDepth = 64;

        protected OTNode()
        {
        }

        private string? _name;

        /// <summary>
        /// The name in the parent group; in a list, the node's index there.
        /// </summary>
        public string? Name
        {
            get
            {
                if (Parent is OTListNode list)
                {
                    var index = list.LocalChildren.IndexOf(this);
                    return index >= 0 ? index.ToString(System.Globalization.CultureInfo.InvariantCulture) : _name;
                }
                return _name;
            }
            internal set => _name = value;
        }

        string IOTGroupedNode.Name => Name ?? "";

        public OTParentNode? Parent { get; internal set; }

        public LineCharPosition Position { get; internal set; }

        public OTFile? File
        {
            get
            {
                OTNode node = this;
                while (node.Parent != null)
                    node = node.Parent;
                return node as OTFile;
            }
        }

        /// <summary>
        /// The topmost node above this one (the file, for nodes in a file).
        /// </summary>
        public OTNode Root
        {
            get
            {
                OTNode node = this;
                while (node.Parent != null)
                    node = node.Parent;
                return node;
            }
        }

        public string Path
        {
            get
            {
                if (Parent == null)
                    return "~";
                return Parent.Path + "/" + (Name ?? "?");
            }
        }

        public string PathWithFile
        {
            get
            {
                var filePath = File?.FilePath;
                if (filePath == null)
                    return Path;
                var path = Path;
                return "<" + filePath + ">" + path.Substring(1);
            }
        }

        /// <summary>
        /// The node this one stands for: itself, or for a reference the node it refers to.
        /// </summary>
        public virtual OTNode Resolve()
        {
            return this;
        }

        public bool ExistsAtPath(string path, bool dereference = true)
        {
            return TryFindAtPath(path, out _, dereference);
        }

        public IOTNode FindAtPath(string path, bool dereference = true, bool create = false)
        {
            if (TryFindAtPath(path, out var node, dereference))
                return node!;
            if (create)
                return Serialization.ObjectText.ObjectTextSerializer.MakeAtPath(this, path);
            throw new OTNavigateException($"No node at path \"{path}\" from \"{PathWithFile}\".");
        }

        public bool TryFindAtPath(string path, out IOTNode? node, bool dereference = true)
        {
            var found = Navigate(path, false, dereference);
            node = found;
            return found != null;
        }

        /// <summary>
        /// Follows a path from this node. With <paramref name="searchScope"/>, a path that starts
        /// with a name finds it in this node or the nearest node above that has it, the way
        /// references and bases written in a file are found.
        /// </summary>
        internal OTNode? Navigate(string path, bool searchScope, bool dereference = true)
        {
            if (!Validator.ValidatePath(path))
                throw new OTNavigateException($"Invalid path \"{path}\".");

            var tokens = new List<string>();
            var tokenizer = OTTokenizer.TokenizePath(path);
            for (var token = tokenizer.Read(); !token.IsEnd; token = tokenizer.Read())
            {
                if (token.Text != "&")
                    tokens.Add(token.Text);
            }

            OTNode? node = this;
            var first = true;
            foreach (var token in tokens)
            {
                if (node == null)
                    return null;
                node = node.Resolve();
                if (first && (token == "~" || token == "/"))
                    node = node.Root;
                else if (first && token.StartsWith("<", StringComparison.Ordinal))
                    node = OTFile.Load(token.Substring(1, token.Length - 2).Trim(), File?.FilePath);
                else if (token == "." && first)
                {
                }
                else if (token == "^" || token == "..")
                    node = node.Parent;
                else if (first && searchScope)
                {
                    OTNode? scope = node;
                    OTNode? found = null;
                    while (scope != null && found == null)
                    {
                        found = (scope.Resolve() as OTParentNode)?.GetChild(token, true);
                        scope = scope.Parent;
                    }
                    node = found;
                }
                else
                    node = (node as OTParentNode)?.GetChild(token, dereference);
                first = false;
            }
            if (node != null && dereference)
                node = node.Resolve();
            return node;
        }

        /// <summary>
        /// Puts <paramref name="replacement"/> where this node is in its parent.
        /// </summary>
        internal void ReplaceWith(OTNode replacement)
        {
            // The replaced node keeps its name (an index in a list), so paths taken from it before
            // stay right.
            _name = Name;
            replacement.Name = _name;
            replacement.Position = Position;
            if (Parent != null)
            {
                var index = Parent.LocalChildren.IndexOf(this);
                replacement.Parent = Parent;
                Parent.LocalChildren.SetAt(index, replacement);
            }
        }

        internal static void CheckDepth(int depth, OTNode node)
        {
            if (depth > MaxDepth)
                throw new OTNavigateException($"The bases of \"{node.PathWithFile}\" inherit from each other.");
        }

        public override string ToString() => PathWithFile;
    }
}
