/*
 * Holds what the binary, bit-node and text formats share, while each derived format decides how
 * nulls, headers, references and generic writers and readers look. A public Write sets up a
 * per-thread table of written objects, and WriteValue handles the member override, null, repeat
 * references and type names before WriteContent picks how the content is written. A public Read or
 * ReadContent starts a SerialState operation for the outermost call, and ReadValue reads the
 * header and resolves null, references and the actual type. ReadNew then makes the object and
 * ReadContentCore fills it. A failed read is wrapped once, at the innermost place, with where it
 * happened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectText;

namespace Halfling.Serialization.Base
{
    /// <summary>
    /// What the binary, bit-node and text serializers share: the order in which a value's way of
    /// being written or read is chosen, derived types, shared references and reflective members.
    /// </summary>
    /// <remarks>
    /// A value is written by the first of: the member's OverrideSerializer; a registered custom
    /// serializer or a [DefaultSerializer] that accepts its type (this format's interface first,
    /// then the generic one); the value's own IBaseSerializable for this format;
    /// IGenericSerializable; its reflective members. Reading goes the same way with
    /// deserializers, the format's constructor attribute, [GenericConstructor], the content
    /// interfaces and reflective members.
    /// </remarks>
    public abstract class SerializerBase<TSelf, TDest, TSource>
        where TSelf : SerializerBase<TSelf, TDest, TSource>
    {
        /// <summary>
        /// Kept as plain objects because one entry may implement the format interface, the generic
        /// one, both, or their reading counterparts; each is tested for an interface only when it
        /// is asked.
        /// </summary>
        private readonly List<object> _customSerializers = new List<object>();
        private readonly List<object> _customDeserializers = new List<object>();
        /// <summary>
        /// One write operation per thread, so writes running at once on different threads keep
        /// separate reference tables, while nested Write calls on the same thread share one.
        /// </summary>
        private readonly ThreadLocal<WriteOperation?> _writeOperation = new ThreadLocal<WriteOperation?>();

        protected SerializerBase()
        {
        }

        /// <summary>
        /// A serializer that starts with the custom serializers of <paramref name="other"/>.
        /// </summary>
        protected SerializerBase(TSelf other)
        {
            // The lists are copied into this serializer's own lists, so registering on either
            // serializer later does not change the other; the newest-first order of the copied
            // entries is kept.
            _customSerializers.AddRange(other._customSerializers);
            _customDeserializers.AddRange(other._customDeserializers);
            UseDefaultSerializers = other.UseDefaultSerializers;
        }

        /// <summary>
        /// Whether the [DefaultSerializer] classes are asked after the custom serializers.
        /// </summary>
        public bool UseDefaultSerializers { get; protected init; } = true;

        /// <summary>
        /// An empty array when defaults are off keeps the Concat chains below working without a
        /// separate branch.
        /// </summary>
        private object[] DefaultSerializers => UseDefaultSerializers ? SerializerCache.GetDefaultSerializers() : Array.Empty<object>();

        /// <summary>
        /// The attribute that marks this format's reading constructor.
        /// </summary>
        protected abstract Type ConstructorAttributeType { get; }

        /// <summary>
        /// The cast assumes the derived class passes itself as TSelf; the format interfaces of
        /// serializers and serializables take a TSelf.
        /// </summary>
        private TSelf Self => (TSelf)this;

        /// <summary>
        /// Adds a serializer asked before the default ones.
        /// </summary>
        public void RegisterCustomSerializer(object serializer)
        {
            // Inserting at the front makes the latest registration asked first: registering A and
            // then B asks B, then A.
            _customSerializers.Insert(0, serializer ?? throw new ArgumentNullException(nameof(serializer)));
        }

        public void RegisterCustomDeserializer(object deserializer)
        {
            // Kept in a separate list in the same newest-first order, so an object that both
            // writes and reads must be registered with both methods.
            _customDeserializers.Insert(0, deserializer ?? throw new ArgumentNullException(nameof(deserializer)));
        }

        // ----- Writing -----------------------------------------

        public void Write<T>(TDest dest, T obj, WriteFlags flags = WriteFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            // The declared type is T, so Write<Animal>(dest, dog) writes Dog's type name because
            // the actual type differs from it.
            Write(dest, obj, typeof(T), flags, progressTracker, member);
        }

        /// <summary>
        /// Writes with the value's own type as the declared type.
        /// </summary>
        public void Write(TDest dest, object? obj, WriteFlags flags = WriteFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            // The declared type equals the actual type here, so no derived type name is written; a
            // null value is declared as object.
            Write(dest, obj, obj?.GetType() ?? typeof(object), flags, progressTracker, member);
        }

        public void Write(TDest dest, object? obj, Type type, WriteFlags flags = WriteFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            // The calling place is taken once per public call and passed down, so a serializer
            // that is already writing this value there is skipped.
            var callingPlace = CustomSerializerScope.TakeCallingPlace();
            var operation = _writeOperation.Value;
            // Only the outermost call on this thread makes the operation, so an object met twice
            // anywhere in one tree, even through nested Write calls made by serializers, is
            // written in full once and then as a reference.
            var isOuter = operation == null;
            if (isOuter)
                _writeOperation.Value = operation = new WriteOperation();
            try
            {
                WriteValue(dest, obj, type, flags, progressTracker, member, operation!, callingPlace);
            }
            finally
            {
                // Cleared in finally, so a write that throws does not leave its reference table to
                // the next write on this thread.
                if (isOuter)
                    _writeOperation.Value = null;
            }
        }

        private void WriteValue(TDest dest, object? obj, Type type, WriteFlags flags, ProgressTracker? progressTracker, MemberInfo? member, WriteOperation operation, object? callingPlace)
        {
            // The member's OverrideSerializer is tried before anything else, even for null; if it
            // doesn't accept the type or is already active, the usual path follows.
            var overrideType = member?.GetCustomAttribute<SerializeAttribute>(true)?.OverrideSerializer;
            if (overrideType != null)
            {
                if (TryWriteWith(SerializerCache.Get(overrideType), dest, obj!, type, progressTracker, member, callingPlace))
                    return;
            }

            // ContentOnly skips reference tracking, type names and the header, but a null value
            // still writes the format's null marker.
            var contentOnly = (flags & WriteFlags.ContentOnly) != 0;
            if (obj == null)
            {
                // A null writes only the null marker for the declared type; no serializer is
                // asked.
                WriteNull(dest, type);
                return;
            }

            var actualType = obj.GetType();
            if (!contentOnly)
            {
                var tracked = SerialTypes.IsTracked(actualType, GetType());
                // Written compares by reference identity, so two equal but distinct objects are
                // each written in full, and only the very same instance becomes a reference.
                if (tracked && operation.Written.TryGetValue(obj, out var first))
                {
                    WriteReference(dest, first.Id, first.Dest);
                    return;
                }

                // A registered serializer that takes the declared abstract type itself (a factory
                // writing a texture as its file path) is read back through the declared type, so
                // no derived type name is written.
                string? typeName = null;
                // A name is written when the actual type differs from the declared one, except for
                // a Nullable declared type holding its underlying value, and for an abstract or
                // interface declared type that a custom serializer accepts. Declared object
                // holding a string writes the string's type name; declared int? holding 5 writes
                // none.
                if (actualType != type && !(SerialTypes.IsNullable(type, out var underlying) && underlying == actualType)
                    && !((type.IsAbstract || type.IsInterface) && HasCustomSerializerFor(type, dest, callingPlace)))
                    typeName = SerialTypes.GetTypeName(actualType);

                // -1 marks an untracked value; tracked objects get ids in the order they are first
                // written, so the count before adding is the new id: the third tracked object gets
                // 2.
                var id = -1;
                if (tracked)
                {
                    id = operation.Written.Count;
                    operation.Written.Add(obj, (id, dest));
                }
                // The header's return value replaces dest, so the content goes wherever the format
                // puts it.
                dest = WriteHeader(dest, type, typeName, SerialTypes.GetBaseTypeAttribute(type), id);
            }
            // The actual type is passed on, so serializers are chosen by the runtime type and not
            // the declared one.
            WriteContent(dest, obj, actualType, progressTracker, member, callingPlace);
        }

        /// <summary>
        /// Writes <paramref name="obj"/> without its type or reference header, by the first way
        /// that serves its type.
        /// </summary>
        /// <param name="callingPlace">The generic place the value came through, if any; a
        /// serializer already writing this value there is not asked again.</param>
        protected void WriteContent(TDest dest, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member, object? callingPlace = null)
        {
            // The scope's serializers come first, then the registered ones newest first, then the
            // defaults; the first that accepts the type and isn't active for this value writes it.
            foreach (var serializer in CustomSerializerScope.Current.Concat(_customSerializers).Concat(DefaultSerializers))
            {
                if (TryWriteWith(serializer, dest, obj, type, progressTracker, member, callingPlace))
                    return;
            }

            // The value's format interface is checked before its generic one, so a type that has
            // both is written in this format's own way.
            if (obj is IBaseSerializable<TSelf, TDest> serializable)
            {
                serializable.WriteTo(Self, dest, progressTracker, member);
                return;
            }
            if (obj is IGenericSerializable genericSerializable)
            {
                WriteGeneric(dest, writer => genericSerializable.WriteTo(writer, progressTracker, member));
                return;
            }
            // obj.GetType() never gives a Nullable type, so this is reached only when a caller
            // passes one as type.
            if (SerialTypes.IsNullable(type, out _))
                throw new InvalidOperationException("A boxed Nullable can't exist.");

            // Reflective writing is the last way; primitives, pointers and delegates are turned
            // away here because they have no members to write.
            CheckReflective(type);
            WriteGeneric(dest, writer => writer.ReflectiveWrite(obj, type, progressTracker));
        }

        private bool TryWriteWith(object serializer, TDest dest, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member, object? callingPlace)
        {
            // A serializer already active for this type, destination and place is passed over, so
            // one that hands the same value back to the base serializer isn't asked again for it.
            if (CustomSerializerScope.IsActive(serializer, type, dest, callingPlace))
                return false;
            if (serializer is IBaseSerializer<TSelf, TDest> formatSerializer && formatSerializer.CanWrite(type))
            {
                // The scope lasts only for this serializer's Write, marking it active for nested
                // writes of the same value and ending even if Write throws.
                using (CustomSerializerScope.Enter(serializer, type, dest!))
                    formatSerializer.Write(Self, dest, obj, type, progressTracker, member);
                return true;
            }
            if (serializer is IGenericSerializer genericSerializer && genericSerializer.CanWrite(type))
            {
                // For a generic serializer the scope is entered inside the callback and keyed on
                // the generic writer's target rather than on dest.
                WriteGeneric(dest, writer =>
                {
                    using (CustomSerializerScope.Enter(serializer, type, writer.Target))
                        genericSerializer.Write(writer, obj, type, progressTracker, member);
                });
                return true;
            }
            return false;
        }

        private bool HasCustomSerializerFor(Type type, TDest dest, object? callingPlace)
        {
            // Makes the same tests as TryWriteWith without writing, over the scope and registered
            // serializers; the default serializers are not asked here.
            foreach (var serializer in CustomSerializerScope.Current.Concat(_customSerializers))
            {
                if (CustomSerializerScope.IsActive(serializer, type, dest, callingPlace))
                    continue;
                if ((serializer is IBaseSerializer<TSelf, TDest> formatSerializer && formatSerializer.CanWrite(type))
                    || (serializer is IGenericSerializer genericSerializer && genericSerializer.CanWrite(type)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the members of <paramref name="obj"/> reflectively to <paramref name="dest"/>.
        /// </summary>
        public void ReflectiveWrite(TDest dest, object obj, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            // Writes no header and asks no serializer, going straight to the members of the
            // runtime type.
            WriteGeneric(dest, writer => writer.ReflectiveWrite(obj, obj.GetType(), progressTracker));
        }

        public GenericSerialWriter CreateGenericSerialWriter(TDest dest)
        {
            return new GenericSerialWriter(CreateGenericTarget(dest));
        }

        private static void CheckReflective(Type type)
        {
            // Only these kinds are turned away; any other type, including one with no members,
            // goes to the reflective reader or writer.
            if (type.IsPrimitive || type.IsPointer || typeof(Delegate).IsAssignableFrom(type))
                throw new SerializeException($"No serializer writes or reads values of type {type}.");
        }

        // ----- Reading -----------------------------------------

        public T Read<T>(TSource source, ReadFlags flags = ReadFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            // The declared type is T, so a value of a derived type must carry its type name in the
            // source.
            return (T)Read(source, typeof(T), flags, progressTracker, member)!;
        }

        public object? Read(TSource source, Type type, ReadFlags flags = ReadFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            var callingPlace = CustomSerializerScope.TakeCallingPlace();
            // The outermost Read is found by a custom object keyed on this serializer's type in
            // SerialState's current operation. It begins an operation and disposes it at the end,
            // so nested reads share tracked objects while separate top-level reads don't.
            var isOuter = !SerialState.CurrentOperation.TryGetCustomObject(OperationKey, out _);
            using var state = isOuter ? SerialState.BeginSerializerOperation() : null;
            state?.SetCustomObject(OperationKey, this);
            try
            {
                return ReadValue(source, type, flags, progressTracker, member, callingPlace);
            }
            catch (Exception e) when (e is not DeserializeException { Data: var data } || !data.Contains(LocatedKey))
            {
                // Only exceptions that aren't yet located are wrapped, so an error already located
                // by a nested Read passes up unchanged.
                throw Locate(e, source);
            }
        }

        /// <summary>
        /// The key includes the concrete serializer type's full name, so a read in one format
        /// nested inside a read in another begins its own operation.
        /// </summary>
        private string OperationKey => "$ReadOperation:" + GetType().FullName;

        internal const string LocatedKey = "Located";

        /// <summary>
        /// Puts where a failed read happened into its exception, once, at the innermost place.
        /// </summary>
        private Exception Locate(Exception e, TSource source)
        {
            // A TargetInvocationException from a constructor or factory is unwrapped, so the
            // message is that of the real error.
            if (e is TargetInvocationException { InnerException: not null } tie)
                e = tie.InnerException;
            if (e is DeserializeException located && located.Data.Contains(LocatedKey))
                return located;
            var where = Describe(source);
            var result = e is DeserializeException de && de.Message.Contains(where)
                ? de
                : new DeserializeException($"{e.Message} (at {where})", e);
            // The mark in Data is what the catch filters in Read and ReadContent test, so outer
            // calls rethrow this exception without wrapping it again.
            result.Data[LocatedKey] = where;
            AddLocation(result, source);
            return result;
        }

        private object? ReadValue(TSource source, Type type, ReadFlags flags, ProgressTracker? progressTracker, MemberInfo? member, object? callingPlace)
        {
            // A member's OverrideDeserializer is tried first, as on writing; if it declines, the
            // usual path follows.
            var overrideType = member?.GetCustomAttribute<SerializeAttribute>(true)?.OverrideDeserializer;
            if (overrideType != null)
            {
                var deserializer = SerializerCache.Get(overrideType);
                if (TryReadWith(deserializer, source, type, progressTracker, member, callingPlace, out var overridden))
                    return overridden;
            }

            // A value declared as the format's own node type (an OTNode) is the source node as it is.
            if (typeof(TSource).IsAssignableFrom(type) && type.IsInstanceOfType(source))
                return source;

            // The actual type starts as the declared type and changes only if the header names a
            // derived type.
            var actualType = type;
            object? trackKey = null;
            if ((flags & ReadFlags.ContentOnly) == 0)
            {
                // ReadHeader can return a different source, which is where the value's content is
                // read from.
                source = ReadHeader(source, type, SerialTypes.GetBaseTypeAttribute(type), out var isNull, out var typeName, out trackKey);
                if (isNull)
                {
                    if (type.IsValueType && Nullable.GetUnderlyingType(type) == null)
                    {
                        // A struct that writes a null value as its own content (such as a wrapper
                        // of a null) comes back as its default.
                        if (type.IsDefined(typeof(DisableNullSerializationAttribute), true))
                            return Activator.CreateInstance(type);
                        throw new DeserializeException($"A value of type {type} can't be null.");
                    }
                    return null;
                }
                // A track key that was already read gives back the same instance, so shared and
                // cyclic references come back as one object.
                if (trackKey != null && SerialState.CurrentOperation.TryGetTrackedObject(trackKey, out var existing))
                    return existing;
                if (typeName != null)
                {
                    // The named type is resolved against the declared type.
                    actualType = SerialTypes.ResolveType(type, typeName);
                }
                else if ((type.IsAbstract || type.IsInterface) && !HasDeserializerFor(type, source, callingPlace))
                {
                    throw new DeserializeException($"No type is given for a value of the abstract type {type}.");
                }
                // The key is dropped when the actual type isn't tracked, so untracked values are
                // never registered even if the header carried a key.
                if (!SerialTypes.IsTracked(actualType, GetType()))
                    trackKey = null;
            }
            // A Nullable is read as its underlying type; once boxed, the two are the same value.
            if (SerialTypes.IsNullable(actualType, out var underlyingType))
                actualType = underlyingType;

            // The track key is passed so that an object made by CreateInstance is registered
            // before its members are read.
            var obj = ReadNew(source, actualType, progressTracker, member, trackKey, callingPlace);
            // Objects made by a deserializer or a constructor are registered here, once they
            // exist.
            if (trackKey != null)
                SerialState.CurrentOperation.TrackObject(trackKey, obj);
            return obj;
        }

        /// <summary>
        /// Reads a new object of exactly <paramref name="type"/>, without a header.
        /// </summary>
        protected object ReadNew(TSource source, Type type, ProgressTracker? progressTracker, MemberInfo? member, object? trackKey = null, object? callingPlace = null)
        {
            foreach (var deserializer in CustomSerializerScope.Current.Concat(_customDeserializers).Concat(DefaultSerializers))
            {
                if (TryReadWith(deserializer, source, type, progressTracker, member, callingPlace, out var result))
                    return result;
            }

            // Non-public constructors are included, so a private reading constructor is still
            // found.
            var constructors = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A constructor marked with this format's attribute wins over a [GenericConstructor].
            var formatConstructor = constructors.FirstOrDefault(c => c.IsDefined(ConstructorAttributeType, false));
            if (formatConstructor != null)
                return Construct(formatConstructor, source, null, progressTracker, member);

            // A constructor marked [GenericConstructor] is taken first, else a static method with
            // that attribute serves as a factory.
            var genericConstructor = (MethodBase?)constructors.FirstOrDefault(c => c.IsDefined(typeof(GenericConstructorAttribute), false))
                ?? type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(m => m.IsDefined(typeof(GenericConstructorAttribute), false));
            if (genericConstructor != null)
                return ReadGeneric(source, reader => Construct(genericConstructor, source, reader, progressTracker, member));

            // Registered before its content is read, so a member that refers back to this object
            // gets this same instance.
            var obj = CreateInstance(type);
            if (trackKey != null)
                SerialState.CurrentOperation.TrackObject(trackKey, obj);
            // isNew is true, so content deserializers are skipped; they are asked only when
            // ReadContent fills an existing object.
            ReadContentCore(source, obj, type, progressTracker, member, true);
            return obj;
        }

        /// <summary>
        /// Whether a deserializer reads values declared as the abstract <paramref name="type"/>
        /// without a derived type name, as a factory reads a texture from its file path.
        /// </summary>
        private bool HasDeserializerFor(Type type, TSource source, object? callingPlace)
        {
            // Unlike HasCustomSerializerFor on writing, the default deserializers are asked here
            // as well.
            foreach (var deserializer in CustomSerializerScope.Current.Concat(_customDeserializers).Concat(DefaultSerializers))
            {
                if (CustomSerializerScope.IsActive(deserializer, type, source, callingPlace))
                    continue;
                if ((deserializer is IBaseDeserializer<TSelf, TSource> formatDeserializer && formatDeserializer.CanRead(type))
                    || (deserializer is IGenericDeserializer genericDeserializer && genericDeserializer.CanRead(type)))
                    return true;
            }
            return false;
        }

        private bool TryReadWith(object deserializer, TSource source, Type type, ProgressTracker? progressTracker, MemberInfo? member, object? callingPlace, out object result)
        {
            // result stays null whenever this returns false.
            result = null!;
            if (CustomSerializerScope.IsActive(deserializer, type, source, callingPlace))
                return false;
            // The format interface is tested before the generic one on the same deserializer.
            if (deserializer is IBaseDeserializer<TSelf, TSource> formatDeserializer && formatDeserializer.CanRead(type))
            {
                using (CustomSerializerScope.Enter(deserializer, type, source!))
                    result = formatDeserializer.Read(Self, source, type, progressTracker, member);
                return true;
            }
            if (deserializer is IGenericDeserializer genericDeserializer && genericDeserializer.CanRead(type))
            {
                result = ReadGeneric(source, reader =>
                {
                    using (CustomSerializerScope.Enter(deserializer, type, reader.Source!))
                        return genericDeserializer.Read(reader, type, progressTracker, member);
                });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fills <paramref name="obj"/> from <paramref name="source"/> instead of making a new object.
        /// </summary>
        public void ReadContent(TSource source, object obj, Type type, ReadFlags flags = ReadFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            var callingPlace = CustomSerializerScope.TakeCallingPlace();
            var isOuter = !SerialState.CurrentOperation.TryGetCustomObject(OperationKey, out _);
            using var state = isOuter ? SerialState.BeginSerializerOperation() : null;
            state?.SetCustomObject(OperationKey, this);
            try
            {
                // Reads no header; passing isNew as false lets content deserializers be asked
                // before the object's own interfaces.
                ReadContentCore(source, obj, type, progressTracker, member, false, callingPlace);
            }
            catch (Exception e) when (e is not DeserializeException { Data: var data } || !data.Contains(LocatedKey))
            {
                throw Locate(e, source);
            }
        }

        public void ReadContent(TSource source, object obj, ReadFlags flags = ReadFlags.None, ProgressTracker? progressTracker = null, MemberInfo? member = null)
        {
            // The runtime type of obj is used as the type to fill.
            ReadContent(source, obj, obj.GetType(), flags, progressTracker, member);
        }

        private void ReadContentCore(TSource source, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member, bool isNew, object? callingPlace = null)
        {
            // Content deserializers are asked only for an existing object; ReadNew's fresh objects
            // go straight to the object's own interfaces.
            if (!isNew)
            {
                foreach (var deserializer in CustomSerializerScope.Current.Concat(_customDeserializers).Concat(DefaultSerializers))
                {
                    if (CustomSerializerScope.IsActive(deserializer, type, source, callingPlace))
                        continue;
                    if (deserializer is IBaseContentDeserializer<TSelf, TSource> formatDeserializer && formatDeserializer.CanReadContent(type))
                    {
                        using (CustomSerializerScope.Enter(deserializer, type, source!))
                            formatDeserializer.ReadContent(Self, source, obj, type, progressTracker, member);
                        return;
                    }
                    if (deserializer is IGenericContentDeserializer genericDeserializer && genericDeserializer.CanReadContent(type))
                    {
                        ReadGeneric(source, reader =>
                        {
                            using (CustomSerializerScope.Enter(deserializer, type, reader.Source!))
                                genericDeserializer.ReadContent(reader, obj, type, progressTracker, member);
                            return obj;
                        });
                        return;
                    }
                }
            }

            // The object's format interface comes before its generic one, and reflective members
            // come last.
            if (obj is IBaseContentDeserializable<TSelf, TSource> contentDeserializable)
            {
                contentDeserializable.ReadContentFrom(Self, source, progressTracker, member);
                return;
            }
            if (obj is IGenericContentDeserializable genericContentDeserializable)
            {
                ReadGeneric(source, reader =>
                {
                    genericContentDeserializable.ReadContentFrom(reader, progressTracker, member);
                    return obj;
                });
                return;
            }

            CheckReflective(type);
            ReadGeneric(source, reader =>
            {
                // true makes a member that fails to read throw instead of being skipped.
                reader.ReflectiveRead(obj, type, true, progressTracker);
                return obj;
            });
        }

        /// <summary>
        /// Reads the members of <paramref name="obj"/> reflectively from <paramref name="source"/>.
        /// </summary>
        public void ReflectiveRead(TSource source, object obj, bool throwOnError = true, ProgressTracker? progressTracker = null, MemberInfo? dest = null)
        {
            ReadGeneric(source, reader =>
            {
                reader.ReflectiveRead(obj, obj.GetType(), throwOnError, progressTracker);
                return obj;
            });
        }

        public GenericSerialReader CreateGenericSerialReader(TSource source)
        {
            return new GenericSerialReader(CreateGenericSource(source));
        }

        private object Construct(MethodBase constructor, TSource source, GenericSerialReader? reader, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // Each parameter is filled by its type in this order: reader, progress tracker,
            // member, the serializer, a format argument from the source, the default value. For
            // (GenericSerialReader r, ProgressTracker p, int x = 5), r gets the reader, p the
            // tracker, and x the source argument if the format has one, else 5.
            var parameters = constructor.GetParameters();
            var args = new object?[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                var parameterType = parameters[i].ParameterType;
                // The reader is given only for a [GenericConstructor]; a format constructor is
                // called with no reader, so a reader parameter there isn't filled this way.
                if (reader != null && parameterType == typeof(GenericSerialReader))
                    args[i] = reader;
                else if (parameterType == typeof(ProgressTracker))
                    args[i] = progressTracker;
                else if (typeof(MemberInfo).IsAssignableFrom(parameterType))
                    args[i] = member;
                else if (parameterType.IsInstanceOfType(this))
                    args[i] = this;
                else if (TryGetConstructorArgument(source, parameterType, out var arg))
                    args[i] = arg;
                else if (parameters[i].HasDefaultValue)
                    args[i] = parameters[i].DefaultValue;
                else
                    throw new SerializeException($"Constructor parameter {parameters[i].Name} of {constructor.DeclaringType} can't be given while reading.");
            }
            try
            {
                // A static factory is invoked with no target object.
                return constructor is ConstructorInfo c ? c.Invoke(args) : constructor.Invoke(null, args)!;
            }
            catch (TargetInvocationException e) when (e.InnerException is DeserializeAsNullException)
            {
                // A DeserializeAsNullException thrown by the constructor or factory makes the read
                // give null.
                return null!;
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                // Rethrows the inner exception with its own stack trace; the throw below is never
                // reached and is only there for the method's control flow.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// A new object of <paramref name="type"/> to be filled: made by its parameterless
        /// constructor where it has one (unless its [ReflectiveSerialization] says otherwise),
        /// else without running a constructor.
        /// </summary>
        protected static object CreateInstance(Type type)
        {
            if (type.IsAbstract || type.IsInterface)
                throw new DeserializeException($"Can't make an object of the abstract type {type}.");
            // Without the attribute the parameterless constructor is run.
            var invokeConstructor = type.GetCustomAttribute<ReflectiveSerializationAttribute>(true)?.InvokeDefaultConstructor ?? true;
            if (invokeConstructor)
            {
                // Finds a parameterless constructor of any visibility.
                var constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (constructor != null)
                    return constructor.Invoke(null);
                // A struct with no declared parameterless constructor is made as its default
                // value.
                if (type.IsValueType)
                    return Activator.CreateInstance(type)!;
            }
            // No constructor or field initializer runs: every field starts zero or null until the
            // content is read.
            return RuntimeHelpers.GetUninitializedObject(type);
        }

        // ----- What each format provides -----------------------------------------

        protected abstract void WriteNull(TDest dest, Type declaredType);

        /// <summary>
        /// Writes what comes before a value's content: its derived type name when not null, and
        /// for tracked objects their id (≥ 0). Returns where the content goes.
        /// </summary>
        protected abstract TDest WriteHeader(TDest dest, Type declaredType, string? typeName, SerialBaseTypeAttribute? baseType, int trackId);

        /// <summary>
        /// Writes a reference to an object already written with <paramref name="trackId"/> at
        /// <paramref name="firstDest"/>.
        /// </summary>
        protected abstract void WriteReference(TDest dest, int trackId, TDest firstDest);

        /// <summary>
        /// Reads what WriteHeader and WriteNull wrote. The track key names the object for
        /// references (an id or the node it was read from); returns where the content is.
        /// </summary>
        protected abstract TSource ReadHeader(TSource source, Type declaredType, SerialBaseTypeAttribute? baseType, out bool isNull, out string? typeName, out object? trackKey);

        /// <summary>
        /// Internal abstract, so only classes within this assembly can derive a working format.
        /// </summary>
        internal abstract IGenericTarget CreateGenericTarget(TDest dest);

        internal abstract IGenericSource CreateGenericSource(TSource source);

        /// <summary>
        /// Runs <paramref name="write"/> with a generic writer over <paramref name="dest"/>.
        /// </summary>
        protected virtual void WriteGeneric(TDest dest, Action<GenericSerialWriter> write)
        {
            // A new writer is made over dest for each call and nothing of it is kept.
            write(CreateGenericSerialWriter(dest));
        }

        protected virtual object ReadGeneric(TSource source, Func<GenericSerialReader, object> read)
        {
            return read(CreateGenericSerialReader(source));
        }

        /// <summary>
        /// Gives a format constructor's parameter that isn't the reader or serializer itself,
        /// such as the BinaryReader of a bit node.
        /// </summary>
        protected virtual bool TryGetConstructorArgument(TSource source, Type parameterType, out object? argument)
        {
            // By default a parameter whose type accepts the source itself receives the source.
            if (parameterType.IsInstanceOfType(source))
            {
                argument = source;
                return true;
            }
            argument = null;
            return false;
        }

        /// <summary>
        /// Where <paramref name="source"/> is, for error messages.
        /// </summary>
        protected abstract string Describe(TSource source);

        /// <summary>
        /// Adds the source's place (file, line, character...) to the data of a read error.
        /// </summary>
        protected virtual void AddLocation(Exception e, TSource source)
        {
        }

        private sealed class WriteOperation
        {
            /// <summary>
            /// Each written object maps to its id and the place it was first written, so
            /// WriteReference can point back to that place.
            /// </summary>
            public readonly Dictionary<object, (int Id, TDest Dest)> Written = new Dictionary<object, (int, TDest)>(ReferenceEqualityComparer.Instance);
        }
    }
}
