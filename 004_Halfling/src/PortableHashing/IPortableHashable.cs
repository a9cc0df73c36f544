using System.Reflection;

namespace Halfling.PortableHashing
{
    /// <summary>
    /// A type that gives its own portable hash. Implement either method; each falls back on the
    /// other.
    /// </summary>
    public interface IPortableHashable
    {
        int GetPortableHash(PortableHasher hasher, MemberInfo? member)
        {
            return GetPortableHash(hasher);
        }

        int GetPortableHash(PortableHasher hasher)
        {
            return GetPortableHash(hasher, null);
        }
    }
}
