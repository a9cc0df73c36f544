using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Halfling.ObjectBits
{
    /// <summary>
    /// A node of an ObjectBits tree: a block of binary data, child nodes (named, or reached by
    /// their index), or both. A tree is stored as one stream by <see cref="WriteTo(Stream)"/>
    /// and read back by <see cref="OBNode(Stream, bool)"/>.
    /// </summary>
    /// <remarks>
    /// Stored layout of a node: a flags byte; the data (length and bytes); the children (count,
    /// then each child's optional name and node); then the serializer's header values (null mark,
    /// type name, tracking id, reference id) as the flags say.
    /// </remarks>
    public class OBNode
    {
        private const byte FlagData = 1;
        private const byte FlagChildren = 2;
        private const byte FlagNull = 4;
        private const byte FlagTypeName = 8;
        private const byte FlagTrackId = 16;
        private const byte FlagReferenceId = 32;

        private byte[]? _data;
        private readonly List<OBNode> _children = new List<OBNode>();

        public OBNode()
        {
        }

        /// <summary>
        /// Reads a tree written by <see cref="WriteTo(Stream)"/>.
        /// </summary>
        /// <param name="leaveOpen">When false, the stream is closed after reading.</param>
        public OBNode(Stream stream, bool leaveOpen = true)
        {
            try
            {
                using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen);
                ReadFrom(reader);
            }
            catch (EndOfStreamException e)
            {
                throw new OBReadException(e);
            }
            catch (IOException e)
            {
                throw new OBReadException(e);
            }
        }

        /// <summary>
        /// Reads a tree from a file written by <see cref="WriteTo(string)"/>.
        /// </summary>
        public OBNode(string filepath)
            : this(File.OpenRead(filepath ?? throw new ArgumentNullException(nameof(filepath))), false)
        {
        }

        public OBNode(BinaryReader reader)
        {
            try
            {
                ReadFrom(reader);
            }
            catch (EndOfStreamException e)
            {
                throw new OBReadException(e);
            }
        }

        /// <summary>
        /// The name under which the node sits in its parent, or null for an indexed child or root.
        /// </summary>
        public string? Name { get; private set; }

        public OBNode? Parent { get; private set; }

        public OBNodeType NodeType => _children.Count > 0 ? OBNodeType.ChildList : _data != null ? OBNodeType.Data : OBNodeType.Unset;

        public int ChildCount => _children.Count;

        internal bool IsNull { get; set; }

        internal string? TypeName { get; set; }

        internal int TrackId { get; set; } = -1;

        internal int ReferenceId { get; set; } = -1;

        public OBNode this[int index] => _children[index];

        public OBNode this[string name]
        {
            get
            {
                if (TryGetChild(name, out var child))
                    return child!;
                throw new KeyNotFoundException($"The node {Path} has no child \"{name}\".");
            }
        }

        /// <summary>
        /// The names from the root down to this node, for messages.
        /// </summary>
        public string Path
        {
            get
            {
                if (Parent == null)
                    return "/";
                var name = Name ?? Parent._children.IndexOf(this).ToString();
                return Parent.Parent == null ? "/" + name : Parent.Path + "/" + name;
            }
        }

        public IEnumerable<OBNode> Children => _children;

        /// <summary>
        /// Appends an unnamed child, reached by its index.
        /// </summary>
        public void AddChild(OBNode child)
        {
            AddChild(null, child);
        }

        public void AddChild(string? name, OBNode child)
        {
            if (child.Parent != null)
                child.Parent.RemoveChild(child);
            if (name != null)
                RemoveChild(name);
            child.Name = name;
            child.Parent = this;
            _children.Add(child);
        }

        public bool ContainsChild(string name)
        {
            return TryGetChild(name, out _);
        }

        public bool TryGetChild(string name, out OBNode? child)
        {
            foreach (var c in _children)
            {
                if (c.Name == name)
                {
                    child = c;
                    return true;
                }
            }
            // Unnamed children are reached by their index.
            if (int.TryParse(name, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var index) &&
                index < _children.Count && _children[index].Name == null)
            {
                child = _children[index];
                return true;
            }
            child = null;
            return false;
        }

        public OBNode GetOrMakeChild(string name)
        {
            if (TryGetChild(name, out var child))
                return child!;
            child = new OBNode();
            AddChild(name, child);
            return child;
        }

        public bool RemoveChild(string name)
        {
            return TryGetChild(name, out var child) && RemoveChild(child!);
        }

        public bool RemoveChild(OBNode child)
        {
            if (!_children.Remove(child))
                return false;
            child.Parent = null;
            return true;
        }

        /// <summary>
        /// A writer over the node's data block; what it writes replaces the data when disposed.
        /// </summary>
        public BinaryWriter GetDataWriter()
        {
            return new DataWriter(this);
        }

        public BinaryReader GetDataReader()
        {
            return new BinaryReader(new MemoryStream(_data ?? Array.Empty<byte>(), false), Encoding.UTF8);
        }

        /// <summary>
        /// Writes the tree into a file, replacing it.
        /// </summary>
        public void WriteTo(string filepath)
        {
            if (filepath == null)
                throw new ArgumentNullException(nameof(filepath));
            using var stream = File.Create(filepath);
            WriteTo(stream);
        }

        public void WriteTo(Stream stream)
        {
            using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
            WriteTo(writer);
        }

        public void WriteTo(BinaryWriter writer)
        {
            byte flags = 0;
            if (_data != null) flags |= FlagData;
            if (_children.Count > 0) flags |= FlagChildren;
            if (IsNull) flags |= FlagNull;
            if (TypeName != null) flags |= FlagTypeName;
            if (TrackId >= 0) flags |= FlagTrackId;
            if (ReferenceId >= 0) flags |= FlagReferenceId;
            writer.Write(flags);

            if (_data != null)
            {
                writer.Write(_data.Length);
                writer.Write(_data);
            }
            if (_children.Count > 0)
            {
                writer.Write(_children.Count);
                foreach (var child in _children)
                {
                    writer.Write(child.Name != null);
                    if (child.Name != null)
                        writer.Write(child.Name);
                    child.WriteTo(writer);
                }
            }
            if (TypeName != null) writer.Write(TypeName);
            if (TrackId >= 0) writer.Write(TrackId);
            if (ReferenceId >= 0) writer.Write(ReferenceId);
        }

        private void ReadFrom(BinaryReader reader)
        {
            var flags = reader.ReadByte();
            if (flags > 63)
                throw new OBReadException($"Invalid node flags {flags}.");
            if ((flags & FlagData) != 0)
            {
                var length = reader.ReadInt32();
                if (length < 0)
                    throw new OBReadException($"Invalid data length {length}.");
                _data = reader.ReadBytes(length);
                if (_data.Length != length)
                    throw new OBReadException("The stream ended inside a node's data.");
            }
            if ((flags & FlagChildren) != 0)
            {
                var count = reader.ReadInt32();
                if (count < 0)
                    throw new OBReadException($"Invalid child count {count}.");
                for (var i = 0; i < count; i++)
                {
                    var name = reader.ReadBoolean() ? reader.ReadString() : null;
                    var child = new OBNode();
                    child.ReadFrom(reader);
                    child.Name = name;
                    child.Parent = this;
                    _children.Add(child);
                }
            }
            IsNull = (flags & FlagNull) != 0;
            if ((flags & FlagTypeName) != 0) TypeName = reader.ReadString();
            if ((flags & FlagTrackId) != 0) TrackId = reader.ReadInt32();
            if ((flags & FlagReferenceId) != 0) ReferenceId = reader.ReadInt32();
        }

        private sealed class DataWriter : BinaryWriter
        {
            private readonly OBNode _node;
            private readonly MemoryStream _stream;

            public DataWriter(OBNode node) : this(node, new MemoryStream())
            {
            }

            private DataWriter(OBNode node, MemoryStream stream) : base(stream, Encoding.UTF8, true)
            {
                _node = node;
                _stream = stream;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    Flush();
                    _node._data = _stream.ToArray();
                }
                base.Dispose(disposing);
            }
        }
    }
}
