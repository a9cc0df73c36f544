/*
 * Implements SerializerBase's hooks for nulls, value headers, back-references and values stored by
 * path on a binary stream. Only declared types that can hold null get a header, so a plain struct
 * costs no extra byte. Values written by path are collected through Target into an in-memory
 * OBNode tree, which is then written whole. Reading loads an OBNode from the stream and reads it
 * through Source. Tracking ids become keys of the form ("Binary", id) in the current operation.
 */
using System;
using System.IO;
using System.Reflection;
using Halfling.ObjectBits;
using Halfling.Serialization.Base;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;

namespace Halfling.Serialization.Binary
{
    /// <summary>
    /// Writes objects to and reads them from a binary stream. Values of reference (or Nullable)
    /// declared type begin with a header byte: 0 for null, else 1 plus 2 when a derived type name
    /// follows and 4 when a tracking id follows; 8 is a reference to an object written before.
    /// Values written by path (generic and reflective objects) are stored as an ObjectBits tree
    /// whose data blocks hold each value in binary form.
    /// </summary>
    public class BinarySerializer : SerializerBase<BinarySerializer, BinaryWriter, BinaryReader>
    {
        /// <summary>
        /// Valid value headers are HeaderValue alone or combined with either or both flags, so 1,
        /// 3, 5 or 7; HeaderNull and HeaderReference stand alone and are checked first when
        /// reading.
        /// </summary>
        private const byte HeaderNull = 0;
        private const byte HeaderValue = 1;
        private const byte HeaderTypeName = 2;
        private const byte HeaderTrackId = 4;
        private const byte HeaderReference = 8;

        /// <param name="useDefaultSerializers">Whether the [DefaultSerializer] classes serve this
        /// serializer besides its custom ones.</param>
        public BinarySerializer(bool useDefaultSerializers)
        {
            UseDefaultSerializers = useDefaultSerializers;
        }

        /// <summary>
        /// A serializer with the same custom serializers as <paramref name="other"/>; ones
        /// registered later on either stay their own.
        /// </summary>
        public BinarySerializer(BinarySerializer other) : base(other)
        {
        }

        protected override Type ConstructorAttributeType => typeof(BinaryConstructorAttribute);

        /// <summary>
        /// A non-Nullable struct can neither be null nor hold a derived type, so it has no header:
        /// an int writes no header byte, while an int? or any class type writes one.
        /// </summary>
        private static bool HasHeader(Type declaredType)
        {
            return !declaredType.IsValueType || Nullable.GetUnderlyingType(declaredType) != null;
        }

        protected override void WriteNull(BinaryWriter dest, Type declaredType)
        {
            // Without a header byte there is nowhere to mark the null.
            if (!HasHeader(declaredType))
                throw new SerializeException($"A null can't be written as {declaredType}.");
            dest.Write(HeaderNull);
        }

        /// <summary>
        /// A trackId below zero means the value is not tracked. Example: a derived type name with
        /// id 5 writes byte 7, the name, then 5; an untracked value of its declared type writes
        /// just 1.
        /// </summary>
        protected override BinaryWriter WriteHeader(BinaryWriter dest, Type declaredType, string? typeName, SerialBaseTypeAttribute? baseType, int trackId)
        {
            if (!HasHeader(declaredType))
                return dest;
            var header = HeaderValue;
            if (typeName != null) header |= HeaderTypeName;
            if (trackId >= 0) header |= HeaderTrackId;
            dest.Write(header);
            if (typeName != null) dest.Write(typeName);
            if (trackId >= 0) dest.Write(trackId);
            return dest;
        }

        protected override void WriteReference(BinaryWriter dest, int trackId, BinaryWriter firstDest)
        {
            // A back-reference is byte 8 and the id with no type name, because the object was
            // stored in full earlier under that id.
            dest.Write(HeaderReference);
            dest.Write(trackId);
        }

        protected override BinaryReader ReadHeader(BinaryReader source, Type declaredType, SerialBaseTypeAttribute? baseType, out bool isNull, out string? typeName, out object? trackKey)
        {
            isNull = false;
            typeName = null;
            trackKey = null;
            if (!HasHeader(declaredType))
                return source;

            var header = source.ReadByte();
            if (header == HeaderNull)
            {
                isNull = true;
                return source;
            }
            if (header == HeaderReference)
            {
                // The key pairs the id with "Binary" exactly as built for HeaderTrackId below, so
                // a reference must find an object tracked earlier in the same operation.
                trackKey = ("Binary", source.ReadInt32());
                if (!SerialState.CurrentOperation.TryGetTrackedObject(trackKey, out _))
                    throw new DeserializeException($"Reference to object {trackKey}, which was not read before.");
                return source;
            }
            // Rejects headers lacking the value bit or above 7, for example 2 (a type name without
            // a value) or 9.
            if ((header & HeaderValue) == 0 || header > (HeaderValue | HeaderTypeName | HeaderTrackId))
                throw new DeserializeException($"Invalid value header {header}.");
            if ((header & HeaderTypeName) != 0)
                typeName = source.ReadString();
            if ((header & HeaderTrackId) != 0)
                trackKey = ("Binary", source.ReadInt32());
            return source;
        }

        protected override string Describe(BinaryReader source)
        {
            // The byte position is given only for seekable streams, where Position can be read.
            return source.BaseStream.CanSeek ? $"binary stream at byte {source.BaseStream.Position}" : "binary stream";
        }

        /// <summary>
        /// Values written by path need their node tree complete before any byte reaches the stream,
        /// so the generic writer builds the tree in memory and it is written out in one piece.
        /// </summary>
        protected override void WriteGeneric(BinaryWriter dest, Action<GenericSerialWriter> write)
        {
            var node = new OBNode();
            write(new GenericSerialWriter(new Target(this, node)));
            node.WriteTo(dest);
        }

        protected override object ReadGeneric(BinaryReader source, Func<GenericSerialReader, object> read)
        {
            // An OBNode is read from the stream, and the generic reader works on it through
            // Source.
            return read(new GenericSerialReader(new Source(this, new OBNode(source))));
        }

        internal override IGenericTarget CreateGenericTarget(BinaryWriter dest)
        {
            // Path writing goes only through WriteGeneric, which finishes the tree before writing
            // it out.
            throw new NotSupportedException("Binary values written by path are written through WriteGeneric.");
        }

        internal override IGenericSource CreateGenericSource(BinaryReader source)
        {
            return new Source(this, new OBNode(source));
        }

        /// <summary>
        /// Writes values by path into the tree: GetChild makes or finds the node for a path, and
        /// Write stores one value's full binary form, header included, in that node's data block.
        /// </summary>
        private sealed class Target : IGenericTarget
        {
            private readonly BinarySerializer _serializer;
            private readonly OBNode _node;

            public Target(BinarySerializer serializer, OBNode node)
            {
                _serializer = serializer;
                _node = node;
            }

            public void Write(object? obj, Type type, WriteFlags flags, ProgressTracker? progressTracker, MemberInfo? member)
            {
                using var writer = _node.GetDataWriter();
                _serializer.Write(writer, obj, type, flags, progressTracker, member);
            }

            public IGenericTarget GetChild(string path)
            {
                return new Target(_serializer, ObjectBitsSerializer.GetOrMakeNode(_node, path));
            }
        }

        /// <summary>
        /// Reads the tree that Target built; Key is the node object itself, identifying the place
        /// being read.
        /// </summary>
        private sealed class Source : IGenericSource
        {
            private readonly BinarySerializer _serializer;
            private readonly OBNode _node;

            public Source(BinarySerializer serializer, OBNode node)
            {
                _serializer = serializer;
                _node = node;
            }

            public object Key => _node;

            public object? Read(Type type, ReadFlags flags, ProgressTracker? progressTracker, MemberInfo? member)
            {
                using var reader = _node.GetDataReader();
                return _serializer.Read(reader, type, flags, progressTracker, member);
            }

            public void ReadContent(object obj, Type type, ReadFlags flags, ProgressTracker? progressTracker, MemberInfo? member)
            {
                // A value written whole (WriteGeneric: its members are this node's children) is
                // read back from the node, as a [GenericConstructor] reads its own object; a value
                // written at a path holds its bytes as the node's data, after the header Write put
                // in front of them.
                if (_node.NodeType == OBNodeType.ChildList)
                {
                    var reader = new GenericSerialReader(this);
                    if (obj is IGenericContentDeserializable deserializable)
                        deserializable.ReadContentFrom(reader, progressTracker, member);
                    else
                        reader.ReflectiveRead(obj, type, true, progressTracker);
                    return;
                }
                using var dataReader = _node.GetDataReader();
                // The header is read only to learn whether null was stored; its type name and
                // tracking key are dropped, since the object to fill already exists.
                _serializer.ReadHeader(dataReader, type, SerialTypes.GetBaseTypeAttribute(type), out bool isNull, out _, out _);
                if (!isNull)
                    _serializer.ReadContent(dataReader, obj, type, flags, progressTracker, member);
            }

            public IGenericSource? GetChild(string path)
            {
                var child = ObjectBitsSerializer.FindNode(_node, path);
                // A path with no node gives null rather than an error, leaving the caller to treat
                // the value as absent.
                return child == null ? null : new Source(_serializer, child);
            }

            public Halfling.ObjectText.IObjectSaver? CreateObjectSaver()
            {
                // The binary form offers no object saver.
                return null;
            }

            public string Describe()
            {
                return "binary value " + _node.Path;
            }
        }
    }
}
