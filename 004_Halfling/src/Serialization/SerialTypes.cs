using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Halfling.Serialization
{
    /// <summary>
    /// Names of derived types and the types behind them, and which types track their references.
    /// </summary>
    internal static class SerialTypes
    {
        private static readonly ConcurrentDictionary<(Type, string), Type?> s_resolved = new ConcurrentDictionary<(Type, string), Type?>();
        private static readonly ConcurrentDictionary<Type, Type[]> s_derived = new ConcurrentDictionary<Type, Type[]>();

        static SerialTypes()
        {
            // A newly loaded assembly may bring more derived types.
            AppDomain.CurrentDomain.AssemblyLoad += (_, _) =>
            {
                s_resolved.Clear();
                s_derived.Clear();
            };
        }

        public static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null)!;
            }
        }

        /// <summary>
        /// The [SerialBaseType] of the declared type or of the nearest base type that has one.
        /// </summary>
        public static SerialBaseTypeAttribute? GetBaseTypeAttribute(Type declaredType)
        {
            for (var t = declaredType; t != null; t = t.BaseType)
            {
                var attribute = t.GetCustomAttribute<SerialBaseTypeAttribute>(false);
                if (attribute != null)
                    return attribute;
            }
            foreach (var i in declaredType.GetInterfaces())
            {
                var attribute = i.GetCustomAttribute<SerialBaseTypeAttribute>(false);
                if (attribute != null)
                    return attribute;
            }
            return null;
        }

        /// <summary>
        /// The name that records <paramref name="actualType"/>: its [SerialDerivedType] name (or its
        /// own name when the attribute has none), else its full name. A type with several names
        /// is written under the first and read under any of them.
        /// </summary>
        public static string GetTypeName(Type actualType)
        {
            var attribute = actualType.GetCustomAttributes<SerialDerivedTypeAttribute>(false).FirstOrDefault();
            if (attribute != null)
                return attribute.TypeName ?? actualType.Name;
            return actualType.FullName ?? actualType.Name;
        }

        /// <summary>
        /// The type derived from (or equal to) <paramref name="declaredType"/> that is written as
        /// <paramref name="name"/>.
        /// </summary>
        public static Type ResolveType(Type declaredType, string name)
        {
            var type = s_resolved.GetOrAdd((declaredType, name), key => Find(key.Item1, key.Item2));
            if (type == null)
                throw new DeserializeException($"Unknown type name \"{name}\" for a value of type {declaredType}.");
            return type;
        }

        public static bool TryResolveType(Type declaredType, string name, out Type? type)
        {
            type = s_resolved.GetOrAdd((declaredType, name), key => Find(key.Item1, key.Item2));
            return type != null;
        }

        private static Type? Find(Type declaredType, string name)
        {
            var explicitOnly = GetBaseTypeAttribute(declaredType)?.Explicit ?? false;
            foreach (var type in GetDerivedTypes(declaredType))
            {
                foreach (var attribute in type.GetCustomAttributes<SerialDerivedTypeAttribute>(false))
                {
                    if ((attribute.TypeName ?? type.Name) == name)
                        return type;
                }
            }
            if (explicitOnly)
                return null;
            foreach (var type in GetDerivedTypes(declaredType))
            {
                if (type.FullName == name)
                    return type;
            }
            var byName = Type.GetType(name, false);
            return byName != null && declaredType.IsAssignableFrom(byName) ? byName : null;
        }

        private static Type[] GetDerivedTypes(Type declaredType)
        {
            return s_derived.GetOrAdd(declaredType, d =>
                AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => !a.IsDynamic)
                    .SelectMany(GetLoadableTypes)
                    .Where(t => !t.IsAbstract && !t.IsInterface && !t.ContainsGenericParameters && d.IsAssignableFrom(t))
                    .ToArray());
        }

        /// <summary>
        /// Whether objects of this type are written once and referred to afterwards by the given
        /// serializer.
        /// </summary>
        public static bool IsTracked(Type type, Type serializerType)
        {
            if (type.IsValueType)
                return false;
            var attribute = type.GetCustomAttribute<TrackMultipleReferencesAttribute>(true)
                ?? type.GetInterfaces().Select(i => i.GetCustomAttribute<TrackMultipleReferencesAttribute>(false)).FirstOrDefault(a => a != null);
            return attribute != null && (attribute.ExcludeSerializers == null || !attribute.ExcludeSerializers.Any(t => t.IsAssignableFrom(serializerType)));
        }

        public static bool IsNullable(Type type, out Type underlyingType)
        {
            underlyingType = Nullable.GetUnderlyingType(type)!;
            return underlyingType != null;
        }
    }
}
