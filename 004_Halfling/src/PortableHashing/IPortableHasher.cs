using System;

namespace Halfling.PortableHashing
{
    /// <summary>
    /// Hashes the values of the types it accepts, the same way on every machine and run.
    /// </summary>
    public interface IPortableHasher
    {
        bool CanPortableHash(PortableHasher h, Type type);

        int GetPortableHash(PortableHasher h, object obj, Type type);
    }
}
