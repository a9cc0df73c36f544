using System;
using System.Globalization;
using System.Reflection;
using Halfling.ObjectText;
using Halfling.Serialization.Base;
using Halfling.Serialization.Generic;

namespace Halfling.Serialization.ObjectText
{
    /// <summary>
    /// Writes objects to and reads them from ObjectText nodes: values by path become named nodes
    /// of a group, collections lists, and plain values fields. Reading follows the bases and
    /// references written in the text.
    /// </summary>
    /// <remarks>
    /// A value of a derived type is a group with its type name in the field TypeFieldName of its
    /// base's [SerialBaseType] ("Type" by default) and its content beside it or under
    /// ValueFieldName. An object of a [TrackMultipleReferences] type written a second time
    /// becomes a reference to the node of the first, and every reference to one node reads as
    /// the same object.
    /// </remarks>
    public class ObjectTextSerializer : SerializerBase<ObjectTextSerializer, IOTNode, IOTNode>
    {
        public ObjectTextSerializer()
        {
        }

        public ObjectTextSerializer(ObjectTextSerializer other) : base(other)
        {
        }

        protected override Type ConstructorAttributeType => typeof(ObjectTextConstructorAttribute);

        public void WriteToPath<T>(IOTNode node, string path, T obj, WriteFlags flags = WriteFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            Write(MakeAtPath(node, path), obj, typeof(T), flags, progressTracker, member);
        }

        public void WriteToPath(IOTNode node, string path, object? obj, Type type, WriteFlags flags = WriteFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            Write(MakeAtPath(node, path), obj, type, flags, progressTracker, member);
        }

        public T ReadFromPath<T>(IOTNode node, string path, ReadFlags flags = ReadFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            return (T)ReadFromPath(node, path, typeof(T), flags, progressTracker, member)!;
        }

        public object? ReadFromPath(IOTNode node, string path, Type type, ReadFlags flags = ReadFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            var child = Find(node, path) ?? throw new DeserializeException($"No value at path \"{path}\" in {Describe(node)}.");
            return Read(child, type, flags, progressTracker, member);
        }

        public void ReadContentFromPath(IOTNode node, string path, object obj, ReadFlags flags = ReadFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            var child = Find(node, path) ?? throw new DeserializeException($"No value at path \"{path}\" in {Describe(node)}.");
            ReadContent(child, obj, flags, progressTracker, member);
        }

        public T ReadOptionalFromPath<T>(IOTNode node, string path, T defaultValue = default!, ReadFlags flags = ReadFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            var child = Find(node, path);
            return child == null ? defaultValue : (T)Read(child, typeof(T), flags, progressTracker, member)!;
        }

        /// <summary>
        /// The node at a path of names and indexes below <paramref name="node"/>, following bases
        /// and references; null when there is none.
        /// </summary>
        internal static OTNode? Find(IOTNode node, string path)
        {
            var current = ((OTNode)node).Resolve();
            foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (current is not OTParentNode parent)
                    return null;
                var child = parent.GetChild(name);
                if (child == null)
                    return null;
                current = child;
            }
            return current;
        }

        /// <summary>
        /// The node at a path below <paramref name="node"/> for writing, made where missing: a list
        /// gets items for indexes, anything else becomes a group; new nodes are empty groups.
        /// </summary>
        internal static OTNode MakeAtPath(IOTNode node, string path)
        {
            var current = (OTNode)node;
            foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (current is OTListNode list && int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
                {
                    while (list.LocalChildren.Count <= index)
                        list.LocalChildren.Add(new OTGroupNodeEx());
                    current = list.LocalChildren[index];
                    continue;
                }
                var group = OTGroupNode.Replace(current);
                var child = group.LocalChildren.Find(name);
                if (child == null)
                {
                    // A new node starts as an empty group, which writing turns into the kind the
                    // value needs (a group stays, so dictionaries keep their named form).
                    child = new OTGroupNodeEx { Name = name };
                    group.LocalChildren.Add(child);
                }
                current = child;
            }
            return current;
        }

        protected override void WriteNull(IOTNode dest, Type declaredType)
        {
            OTFieldNode.Replace(dest, null);
        }

        protected override IOTNode WriteHeader(IOTNode dest, Type declaredType, string? typeName, SerialBaseTypeAttribute? baseType, int trackId)
        {
            if (typeName == null)
                return dest;
            var group = OTGroupNode.Replace(dest);
            var typeField = baseType?.TypeFieldName ?? SerialBaseTypeAttribute.DefaultTypeFieldName;
            OTFieldNode.Replace(MakeAtPath(group, typeField), typeName);
            var valueField = baseType?.ValueFieldName ?? SerialBaseTypeAttribute.DefaultValueFieldName;
            return valueField.Length == 0 ? group : MakeAtPath(group, valueField);
        }

        protected override void WriteReference(IOTNode dest, int trackId, IOTNode firstDest)
        {
            OTReferenceNode.Replace(dest, firstDest.Path);
        }

        protected override IOTNode ReadHeader(IOTNode source, Type declaredType, SerialBaseTypeAttribute? baseType, out bool isNull, out string? typeName, out object? trackKey)
        {
            var node = ((OTNode)source).Resolve();
            isNull = node is OTFieldNode { Value: null };
            typeName = null;
            trackKey = node;
            if (isNull || declaredType.IsValueType || declaredType.IsSealed || node is not OTGroupNode group)
                return node;

            var typeField = baseType?.TypeFieldName ?? SerialBaseTypeAttribute.DefaultTypeFieldName;
            if (group.GetChild(typeField) is not OTFieldNode { Value: not null } typeNode)
                return node;
            // A field that merely shares the type field's name is no type name when the declared
            // type has no [SerialBaseType] and no type of that name.
            if (baseType == null && !declaredType.IsAbstract && !SerialTypes.TryResolveType(declaredType, typeNode.Value, out _))
                return node;
            typeName = typeNode.Value;
            var valueField = baseType?.ValueFieldName ?? SerialBaseTypeAttribute.DefaultValueFieldName;
            if (valueField.Length == 0)
                return group;
            return group.GetChild(valueField) ?? group;
        }

        protected override string Describe(IOTNode source)
        {
            var position = source.Position;
            return $"\"{source.PathWithFile}\" (line {position.Line}, char {position.Char})";
        }

        protected override void AddLocation(Exception e, IOTNode source)
        {
            e.Data["File"] = source.File?.FilePath?.ToString();
            e.Data["Path"] = source.Path;
            e.Data["Line"] = source.Position.Line;
            e.Data["Char"] = source.Position.Char;
        }

        internal override IGenericTarget CreateGenericTarget(IOTNode dest)
        {
            return new Target(this, (OTNode)dest);
        }

        internal override IGenericSource CreateGenericSource(IOTNode source)
        {
            return new Source(this, ((OTNode)source).Resolve());
        }

        private sealed class Target : IGenericTarget
        {
            private readonly ObjectTextSerializer _serializer;
            private OTNode _node;

            public Target(ObjectTextSerializer serializer, OTNode node)
            {
                _serializer = serializer;
                _node = node;
            }

            public void Write(object? obj, Type type, WriteFlags flags, ProgressTracker? progressTracker, MemberInfo? member)
            {
                _serializer.Write(Current(), obj, type, flags, progressTracker, member);
            }

            public IGenericTarget GetChild(string path)
            {
                if (Current() is not OTParentNode)
                    _node = OTGroupNode.Replace(_node);
                return new Target(_serializer, MakeAtPath(_node, path));
            }

            /// <summary>
            /// The node now in this node's place: writing may have replaced it by another kind.
            /// </summary>
            private OTNode Current()
            {
                if (_node.Parent != null && _node.Parent.LocalChildren.IndexOf(_node) < 0)
                {
                    var name = _node.Name;
                    var replacement = name == null ? null : _node.Parent.GetChild(name, false);
                    if (replacement != null && replacement.Parent == _node.Parent)
                        _node = replacement;
                }
                return _node;
            }
        }

        private sealed class Source : IGenericSource
        {
            private readonly ObjectTextSerializer _serializer;
            private readonly OTNode _node;

            public Source(ObjectTextSerializer serializer, OTNode node)
            {
                _serializer = serializer;
                _node = node;
            }

            public object Key => _node;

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
                var child = Find(_node, path);
                return child == null ? null : new Source(_serializer, child);
            }

            public Halfling.ObjectText.IObjectSaver? CreateObjectSaver()
            {
                return new ObjectTextObjectSaver(_serializer, _node);
            }

            public string Describe()
            {
                return _serializer.Describe(_node);
            }
        }
    }
}
