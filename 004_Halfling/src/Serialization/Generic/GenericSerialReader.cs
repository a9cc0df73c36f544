using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Halfling.Serialization.Generic
{
    /// <summary>
    /// Reads values by path without knowing the format; each format's serializer hands one out for
    /// the place being read. A reader taken for a path that is absent has no source: reading from
    /// it fails, and optional reads give their default.
    /// </summary>
    public sealed class GenericSerialReader
    {
        private readonly IGenericSource? _source;
        private readonly object[]? _customDeserializers;
        private readonly string? _missingPath;

        internal GenericSerialReader(IGenericSource source)
            : this(source, null, null)
        {
        }

        private GenericSerialReader(IGenericSource? source, object[]? customDeserializers, string? missingPath)
        {
            _source = source;
            _customDeserializers = customDeserializers;
            _missingPath = missingPath;
        }

        /// <summary>
        /// Identifies the place being read, for <see cref="SerialState.TrackObject"/>.
        /// </summary>
        public object? SourceKey => _source?.Key;

        public bool HasValue => _source != null;

        /// <summary>
        /// The place this reader reads from; null when its path was absent.
        /// </summary>
        internal IGenericSource? Source => _source;

        public T Read<T>(ReadFlags flags = ReadFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            return (T)Read(typeof(T), flags, progressTracker, member)!;
        }

        public object? Read(Type type, ReadFlags flags = ReadFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            var source = RequireSource();
            using (CustomSerializerScope.Begin(_customDeserializers))
            {
                CustomSerializerScope.SetCallingPlace(source);
                return source.Read(type, flags, progressTracker, member);
            }
        }

        public T ReadOptional<T>(T defaultValue = default!, ReadFlags flags = ReadFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            return _source == null ? defaultValue : Read<T>(flags, progressTracker, member);
        }

        public T ReadFromPath<T>(string path, ReadFlags flags = ReadFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            return GetReaderAtPath(path).Read<T>(flags, progressTracker, member);
        }

        public object? ReadFromPath(string path, Type type, ReadFlags flags = ReadFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            return GetReaderAtPath(path).Read(type, flags, progressTracker, member);
        }

        public T ReadOptionalFromPath<T>(string path, T defaultValue = default!, ReadFlags flags = ReadFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            return GetReaderAtPath(path).ReadOptional(defaultValue, flags, progressTracker, member);
        }

        /// <summary>
        /// Fills <paramref name="obj"/> from this place instead of making a new object.
        /// </summary>
        public void ReadContent(object obj, ReadFlags flags = ReadFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            ReadContent(obj, obj.GetType(), flags, progressTracker, member);
        }

        /// <summary>
        /// Fills <paramref name="obj"/> from this place, read as <paramref name="type"/> (a type
        /// or interface it implements) instead of its own type.
        /// </summary>
        public void ReadContent(object obj, Type type, ReadFlags flags = ReadFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            var source = RequireSource();
            using (CustomSerializerScope.Begin(_customDeserializers))
            {
                CustomSerializerScope.SetCallingPlace(source);
                source.ReadContent(obj, type, flags, progressTracker, member);
            }
        }

        public void ReadContentFromPath(string path, object obj, ReadFlags flags = ReadFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            GetReaderAtPath(path).ReadContent(obj, flags, progressTracker, member);
        }

        public bool HasValueAt(string path)
        {
            return _source?.GetChild(path) != null;
        }

        public GenericSerialReader GetReaderAtPath(string path)
        {
            var child = _source?.GetChild(path);
            return new GenericSerialReader(child, _customDeserializers, child == null ? Combine(path) : null);
        }

        /// <summary>
        /// A reader for the same place that asks the given deserializers first, also for the
        /// values nested in what it reads.
        /// </summary>
        public GenericSerialReader GetReaderWithCustomDeserializers(params object[] deserializers)
        {
            return new GenericSerialReader(_source, deserializers.Concat(_customDeserializers ?? Array.Empty<object>()).ToArray(), _missingPath);
        }

        /// <summary>
        /// Reads every serialized member of <paramref name="obj"/> from the value under its name.
        /// An absent optional member keeps its value (or takes its DefaultValue); an absent
        /// required member is an error.
        /// </summary>
        /// <param name="throwOnError">When false, a member that can't be read is left as it is and
        /// the error is only traced.</param>
        public void ReflectiveRead(object obj, bool throwOnError = true, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            ReflectiveRead(obj, obj.GetType(), throwOnError, progressTracker);
        }

        internal void ReflectiveRead(object obj, Type type, bool throwOnError, ProgressTracker? progressTracker)
        {
            var source = RequireSource();
            var members = ReflectiveMember.Get(type);
            using (progressTracker?.BeginSubOperation(members.Length))
            {
                foreach (var m in members)
                {
                    if (m.Attribute.Read)
                    {
                        try
                        {
                            ReadMember(source, obj, m);
                        }
                        catch (DeserializeException e) when (!throwOnError)
                        {
                            Trace.WriteLine($"Member {m.Name} of {type} was not read: {e.Message}");
                        }
                    }
                    progressTracker?.IncreaseProgress();
                }
            }

            foreach (var saverMember in ReflectiveMember.GetObjectSaverMembers(type))
            {
                var saver = source.CreateObjectSaver();
                if (saver != null)
                    saverMember.SetValue(obj, saver);
            }
        }

        private void ReadMember(IGenericSource source, object obj, ReflectiveMember m)
        {
            var key = m.ReadNames.FirstOrDefault(HasValueAt);
            if (key == null)
            {
                if (!m.Attribute.Optional)
                    throw new DeserializeException($"Required field \"{m.Name}\" is missing in {source.Describe()}.");
                if (m.Attribute.DefaultValue != null)
                    m.SetValue(obj, ConvertDefault(m.Attribute.DefaultValue, m.Type));
                return;
            }

            var reader = GetReaderAtPath(key);
            if (m.Attribute.OverrideDeserializer != null && DefaultSerializers.SerializerCache.Get(m.Attribute.OverrideDeserializer) is IGenericDeserializer deserializer)
            {
                m.SetValue(obj, deserializer.Read(reader, m.Type, null, m.Member));
                return;
            }
            if (m.Attribute.ReadContentOnly)
            {
                var existing = m.GetValue(obj);
                if (existing != null)
                {
                    reader.RequireSource().ReadContent(existing, existing.GetType(), ReadFlags.None, null, m.Member);
                    if (m.Type.IsValueType)
                        m.SetValue(obj, existing);
                    return;
                }
            }
            m.SetValue(obj, reader.Read(m.Type, ReadFlags.None, null, m.Member));
        }

        private static object? ConvertDefault(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
                return value;
            if (target.IsEnum)
                return Enum.ToObject(target, value);
            return Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
        }

        private IGenericSource RequireSource()
        {
            if (_source == null)
                throw new DeserializeException($"No value at path \"{_missingPath}\".");
            return _source;
        }

        private string Combine(string path)
        {
            return _source != null ? _source.Describe() + ": " + path : (_missingPath + "/" + path);
        }
    }
}
