/*
 * Scans each loaded assembly for concrete, closed types assignable to baseType that carry the
 * attribute T, and yields each with its attribute lazily as enumeration proceeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Halfling
{
    public static partial class Util
    {
        /// <summary>
        /// The concrete types of the loaded assemblies that derive from (or implement)
        /// <paramref name="baseType"/> and carry the attribute <typeparamref name="T"/>, with it.
        /// </summary>
        public static IEnumerable<(Type Type, T Metadata)> GetTypesWithAttribute<T>(Type baseType) where T : Attribute
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Dynamic assemblies do not support GetTypes, so they are skipped.
                if (assembly.IsDynamic)
                    continue;
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // The exception still lists the types that loaded, with nulls for failures, so
                    // the scan keeps those.
                    types = e.Types.Where(t => t != null).ToArray()!;
                }
                foreach (var type in types)
                {
                    // Interfaces count as abstract, so they are skipped too, as are open generic
                    // types.
                    if (type.IsAbstract || type.ContainsGenericParameters || !baseType.IsAssignableFrom(type))
                        continue;
                    // False means the attribute must be on the type itself, not inherited from a
                    // base class.
                    var attribute = type.GetCustomAttribute<T>(false);
                    if (attribute != null)
                        yield return (type, attribute);
                }
            }
        }
    }
}
