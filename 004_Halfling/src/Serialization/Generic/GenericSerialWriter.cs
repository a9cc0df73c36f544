using System;
using System.Linq;
using System.Reflection;

namespace Halfling.Serialization.Generic
{
    /// <summary>
    /// Writes values by path without knowing the format; each format's serializer hands one out
    /// for the place being written. Paths are names separated by '/', and list items are named by
    /// their index.
    /// </summary>
    public class GenericSerialWriter
    {
        private readonly IGenericTarget _target;
        private readonly object[] _customSerializers;

        internal GenericSerialWriter(IGenericTarget target)
            : this(target, Array.Empty<object>())
        {
        }

        private GenericSerialWriter(IGenericTarget target, object[] customSerializers)
        {
            _target = target;
            _customSerializers = customSerializers;
        }

        /// <summary>
        /// The place this writer writes to.
        /// </summary>
        internal IGenericTarget Target => _target;

        public void Write<T>(T obj, WriteFlags flags = WriteFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            Write(obj, typeof(T), flags, progressTracker, member);
        }

        /// <summary>
        /// Writes with the value's own type as the declared type.
        /// </summary>
        public void Write(object? obj, WriteFlags flags = WriteFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            Write(obj, obj?.GetType() ?? typeof(object), flags, progressTracker, member);
        }

        public void Write(object? obj, Type type, WriteFlags flags = WriteFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            using (CustomSerializerScope.Begin(_customSerializers))
            {
                CustomSerializerScope.SetCallingPlace(_target);
                _target.Write(obj, type, flags, progressTracker, member);
            }
        }

        public void WriteToPath<T>(string path, T obj, WriteFlags flags = WriteFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            GetWriterAtPath(path).Write(obj, typeof(T), flags, progressTracker, member);
        }

        public void WriteToPath(string path, object? obj, Type type, WriteFlags flags = WriteFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            GetWriterAtPath(path).Write(obj, type, flags, progressTracker, member);
        }

        public GenericSerialWriter GetWriterAtPath(string path)
        {
            return new GenericSerialWriter(_target.GetChild(path), _customSerializers);
        }

        /// <summary>
        /// A writer for the same place that asks the given serializers first, for the values
        /// written through it (and the values nested in them) and the writers taken from it by path.
        /// </summary>
        public GenericSerialWriter GetWriterWithCustomSerializers(params object[] serializers)
        {
            return new GenericSerialWriter(_target, serializers.Concat(_customSerializers).ToArray());
        }

        /// <summary>
        /// Writes every serialized member of <paramref name="obj"/> under its name.
        /// </summary>
        public void ReflectiveWrite(object obj, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            ReflectiveWrite(obj, obj.GetType(), progressTracker);
        }

        internal void ReflectiveWrite(object obj, Type type, ProgressTracker? progressTracker)
        {
            var members = ReflectiveMember.Get(type);
            using (progressTracker?.BeginSubOperation(members.Length))
            {
                foreach (var m in members)
                {
                    if (m.Attribute.Write)
                    {
                        var value = m.GetValue(obj);
                        var writer = GetWriterAtPath(m.Name);
                        // An override serves only the formats it is written for (a binary one leaves the
                        // others to the writer, which tries it again for its own format).
                        if (m.Attribute.OverrideSerializer != null && DefaultSerializers.SerializerCache.Get(m.Attribute.OverrideSerializer) is IGenericSerializer overrideSerializer)
                            overrideSerializer.Write(writer, value!, m.Type, progressTracker, m.Member);
                        else
                            writer.Write(value, m.Type, WriteFlags.None, null, m.Member);
                    }
                    progressTracker?.IncreaseProgress();
                }
            }
        }
    }
}
