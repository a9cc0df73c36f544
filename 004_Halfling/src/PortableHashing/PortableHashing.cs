using System;
using System.Collections;
using System.Collections.Generic;

namespace Halfling.PortableHashing;

/// <summary>
/// Include this attribute on a type to automatically include all of it's properties (or fields) for portable hashing. (Abstract types are excluded).
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
public class ReflectivePortableHashingAttribute : Attribute
{
    /// <summary>
    /// (Not implemented) Restricted the automatically included properties to have this attribute explicitly.
    /// </summary>
    public bool Explicit { get; set; }
}

/// <summary>
/// Include this attribute on properties or fields that should be hashed.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class PortableHashAttribute : Attribute { }

/// <summary>
/// Include this attribute on types that implement <see cref="IPortableHasher"/>. Then use <see cref="DefaultPortableHasherAttribute.GetDefaultPortableHashers" /> to get them all.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public class DefaultPortableHasherAttribute : Attribute
{
    /// <summary>
    /// One shared instance per hasher type, reused by every call and guarded by locking on this
    /// dictionary.
    /// </summary>
    private static readonly Dictionary<Type, IPortableHasher> _serializerInstances = new();
    /// <summary>
    /// The sequence is lazy, so hashers are created only as the caller enumerates them.
    /// </summary>
    public static IEnumerable<IPortableHasher> GetDefaultPortableHashers()
    {
        var hashersWithAttributes = Util.GetTypesWithAttribute<DefaultPortableHasherAttribute>(typeof(IPortableHasher));
        foreach (var (type, _) in hashersWithAttributes)
        {
            IPortableHasher? hasher;
            // The lock covers only lookup and creation and is released before the yield, so a
            // paused enumeration never holds it.
            lock (_serializerInstances)
            {
                if (!_serializerInstances.TryGetValue(type, out hasher))
                {
                    // This needs a parameterless constructor, or it throws.
                    hasher = (IPortableHasher?)Activator.CreateInstance(type);
                    _serializerInstances.Add(type, hasher!);
                }
            }
            yield return hasher!;
        }
    }
}



public class PortableHashException : ApplicationException
{
    public PortableHashException() { }
    public PortableHashException(string message) : base(message) { }
    public PortableHashException(string message, Exception innerException) : base(message, innerException) { }
}
