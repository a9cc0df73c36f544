/*
 * Keeps one instance per serializer type and a sorted list of default serializers found by
 * scanning the loaded assemblies. Two locks guard separate state: s_instances guards the instance
 * table, and s_scanLock guards the scan result and its flag. The scan is lazy and is repeated on
 * the next call after an assembly load clears s_scanned. Scanned types are instantiated through
 * Get, so a default serializer is the same object Get returns for its type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Halfling.Serialization.DefaultSerializers
{
    /// <summary>
    /// One shared instance per serializer type, and the list of [DefaultSerializer] classes of
    /// every loaded assembly, lowest Order first.
    /// </summary>
    public static class SerializerCache
    {
        private static readonly Dictionary<Type, object> s_instances = new Dictionary<Type, object>();
        private static object[] s_defaults = Array.Empty<object>();
        private static readonly object s_scanLock = new object();
        private static bool s_scanned;

        static SerializerCache()
        {
            // A newly loaded assembly may bring more default serializers.
            AppDomain.CurrentDomain.AssemblyLoad += (_, _) =>
            {
                lock (s_scanLock)
                    s_scanned = false;
            };
        }

        public static T Get<T>() where T : class
        {
            return (T)Get(typeof(T));
        }

        public static object Get(Type type)
        {
            lock (s_instances)
            {
                if (!s_instances.TryGetValue(type, out var instance))
                {
                    // Passing true allows a non-public parameterless constructor. Creating the
                    // instance inside the lock means two threads never make two instances of one
                    // type.
                    instance = Activator.CreateInstance(type, true)!;
                    s_instances.Add(type, instance);
                }
                return instance;
            }
        }

        /// <summary>
        /// The default serializers, found again whenever more assemblies have been loaded.
        /// </summary>
        internal static object[] GetDefaultSerializers()
        {
            // The scan takes s_instances (through Get) while holding this lock; the shown code
            // never takes them in the reverse order.
            lock (s_scanLock)
            {
                if (s_scanned)
                    return s_defaults;

                var found = new List<(int Order, string Name, Type Type)>();
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.IsDynamic)
                        continue;
                    foreach (var type in SerialTypes.GetLoadableTypes(assembly))
                    {
                        // Abstract and open generic types are skipped because they cannot be
                        // instantiated.
                        if (type.IsAbstract || type.ContainsGenericParameters)
                            continue;
                        // With inherit set to false, the attribute must be on the class itself, so
                        // subclasses of a default serializer are not picked up.
                        var attribute = type.GetCustomAttribute<DefaultSerializerAttribute>(false);
                        if (attribute != null)
                            found.Add((attribute.Order, type.FullName ?? type.Name, type));
                    }
                }

                // Ties in Order are broken by ordinal full name, so the list does not depend on
                // the order in which assemblies are enumerated; between the two Order 1
                // serializers, EnumSerializer comes before PrimitiveSerializer.
                s_defaults = found.OrderBy(f => f.Order).ThenBy(f => f.Name, StringComparer.Ordinal).Select(f => Get(f.Type)).ToArray();
                s_scanned = true;
                return s_defaults;
            }
        }
    }
}
