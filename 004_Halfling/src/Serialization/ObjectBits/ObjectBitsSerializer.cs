/*
 * Maps the shared serializer base onto OBNode trees. The null flag, type name, track id and
 * reference id are stored as node properties, and each path is walked one '/'-separated name at a
 * time. Target and Source wrap a node for the format-independent writer and reader. Target creates
 * missing nodes, while Source gives null for them. Track ids and reference ids share one key, so a
 * reference node finds the object that was read from the node first written with that id.
 */
using System;
using System.IO;
using System.Reflection;
using Halfling.ObjectBits;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;

namespace Halfling.Serialization.ObjectBits
{
    /// <summary>
    /// Writes objects to and reads them from ObjectBits trees: values by path become named child
    /// nodes, list items unnamed children, and plain values a node's data block.
    /// </summary>
    public class ObjectBitsSerializer : SerializerBase<ObjectBitsSerializer, OBNode, OBNode>
    {
        /// <summary>
        /// Uses a new BinarySerializer for the data blocks.
        /// </summary>
        public ObjectBitsSerializer()
            : this(new BinarySerializer(true))
        {
        }

        /// <param name="binarySerializer">Writes the data blocks of types that store themselves
        /// in binary form.</param>
        public ObjectBitsSerializer(BinarySerializer binarySerializer)
        {
            BinarySerializer = binarySerializer;
        }

        /// <summary>
        /// Serves the types whose bit-node form is their binary form.
        /// </summary>
        public BinarySerializer BinarySerializer { get; }

        /// <summary>
        /// The base looks for this attribute when picking the constructor that reads an object.
        /// </summary>
        protected override Type ConstructorAttributeType => typeof(ObjectBitsConstructorAttribute);

        public void WriteToPath<T>(OBNode node, string path, T obj, WriteFlags flags = WriteFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            // Missing nodes along the path are created before writing.
            Write(GetOrMakeNode(node, path), obj, typeof(T), flags, progressTracker, member);
        }

        public T ReadFromPath<T>(OBNode node, string path, ReadFlags flags = ReadFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            // An absent path is an error here; the optional form gives its default instead.
            var child = FindNode(node, path) ?? throw new DeserializeException($"No value at path \"{path}\" of node {node.Path}.");
            return Read<T>(child, flags, progressTracker, member);
        }

        public T ReadOptionalFromPath<T>(OBNode node, string path, T defaultValue = default!, ReadFlags flags = ReadFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            var child = FindNode(node, path);
            return child == null ? defaultValue : Read<T>(child, flags, progressTracker, member);
        }

        internal static OBNode GetOrMakeNode(OBNode node, string path)
        {
            // Empty segments are dropped, so "a//b/" walks a then b, and an empty path gives the
            // node itself.
            foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
                node = node.GetOrMakeChild(name);
            return node;
        }

        internal static OBNode? FindNode(OBNode node, string path)
        {
            // Stops at the first missing name and returns null without creating anything.
            foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!node.TryGetChild(name, out var child))
                    return null;
                node = child!;
            }
            return node;
        }

        protected override void WriteNull(OBNode dest, Type declaredType)
        {
            dest.IsNull = true;
        }

        protected override OBNode WriteHeader(OBNode dest, Type declaredType, string? typeName, SerialBaseTypeAttribute? baseType, int trackId)
        {
            // Clears the null flag in case the node held a null before.
            dest.IsNull = false;
            dest.TypeName = typeName;
            dest.TrackId = trackId;
            return dest;
        }

        protected override void WriteReference(OBNode dest, int trackId, OBNode firstDest)
        {
            // Only the id is stored; the reader resolves it through the objects tracked earlier in
            // the operation.
            dest.ReferenceId = trackId;
        }

        protected override OBNode ReadHeader(OBNode source, Type declaredType, SerialBaseTypeAttribute? baseType, out bool isNull, out string? typeName, out object? trackKey)
        {
            isNull = source.IsNull;
            typeName = source.TypeName;
            trackKey = TrackKey(source);
            // A reference can resolve only to an object read earlier in the same operation, so the
            // node first written with that id must be read before the reference.
            if (source.ReferenceId >= 0 && !SerialState.CurrentOperation.TryGetTrackedObject(trackKey!, out _))
                throw new DeserializeException($"Reference to object {source.ReferenceId}, which was not read before.");
            return source;
        }

        private static object? TrackKey(OBNode node)
        {
            // A negative id means none. A node with ReferenceId 5 and a node with TrackId 5 both
            // give the key ("ObjectBits", 5).
            var id = node.ReferenceId >= 0 ? node.ReferenceId : node.TrackId;
            return id >= 0 ? ("ObjectBits", id) : null;
        }

        protected override bool TryGetConstructorArgument(OBNode source, Type parameterType, out object? argument)
        {
            // A BinaryReader parameter gets a reader over the node's data block, and a
            // BinarySerializer parameter gets this serializer's instance. Any other parameter type
            // is left to the base.
            if (parameterType == typeof(BinaryReader))
            {
                argument = source.GetDataReader();
                return true;
            }
            if (parameterType == typeof(BinarySerializer))
            {
                argument = BinarySerializer;
                return true;
            }
            return base.TryGetConstructorArgument(source, parameterType, out argument);
        }

        protected override string Describe(OBNode source)
        {
            return "ObjectBits node " + source.Path;
        }

        internal override IGenericTarget CreateGenericTarget(OBNode dest)
        {
            return new Target(this, dest);
        }

        internal override IGenericSource CreateGenericSource(OBNode source)
        {
            return new Source(this, source);
        }

        private sealed class Target : IGenericTarget
        {
            private readonly ObjectBitsSerializer _serializer;
            private readonly OBNode _node;

            public Target(ObjectBitsSerializer serializer, OBNode node)
            {
                _serializer = serializer;
                _node = node;
            }

            public void Write(object? obj, Type type, WriteFlags flags, ProgressTracker? progressTracker, MemberInfo? member)
            {
                _serializer.Write(_node, obj, type, flags, progressTracker, member);
            }

            public IGenericTarget GetChild(string path)
            {
                return new Target(_serializer, GetOrMakeNode(_node, path));
            }
        }

        private sealed class Source : IGenericSource
        {
            private readonly ObjectBitsSerializer _serializer;
            private readonly OBNode _node;

            public Source(ObjectBitsSerializer serializer, OBNode node)
            {
                _serializer = serializer;
                _node = node;
            }

            /// <summary>
            /// An untracked node serves as its own key.
            /// </summary>
            public object Key => TrackKey(_node) ?? _node;

            public object? Read(Type type, ReadFlags flags, ProgressTracker? progressTracker, MemberInfo? member)
            {
                return _serializer.Read(_node, type, flags, progressTracker, member);
            }

            public void ReadContent(object obj, Type type, ReadFlags flags, ProgressTracker? progressTracker, MemberInfo? member)
            {
                _serializer.ReadContent(_node, obj, type, flags, progressTracker, member);
            }

            public IGenericSource? GetChild(string path)
            {
                var child = FindNode(_node, path);
                // Null lets GenericSerialReader treat the path as absent.
                return child == null ? null : new Source(_serializer, child);
            }

            public Halfling.ObjectText.IObjectSaver? CreateObjectSaver()
            {
                // ObjectBits has no object saver, so [ObjectSaver] members are left unset when
                // reading from it.
                return null;
            }

            public string Describe()
            {
                return _serializer.Describe(_node);
            }
        }
    }
}
