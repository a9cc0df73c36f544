/*
 * Maps bullet component names to small integer IDs so that equality and hashing compare one int,
 * while ordering, text, serialization and portable hashing all go through the name. Both
 * constructors intern the name through GetIndex, and the other members read it back with GetName.
 * The two static dictionaries are shared by every instance and are guarded by one lock. Indices
 * depend on the order in which names are first seen, so only names leave the process. A
 * default-constructed ID holds index 0, which no name maps to, so GetName on it throws
 * KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using Halfling.Performance;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Bullets;

struct BulletComponentID : IEquatable<BulletComponentID>, IComparable<BulletComponentID>, IGenericSerializable, IPortableHashable
{
    /// <summary>
    /// Index into the shared tables; 1 or higher for any ID built from a name.
    /// </summary>
    private readonly int _index;
    private static readonly LockObject s_lockObj = new();
    private static readonly Dictionary<string, int> s_namesToIndices = new();
    private static readonly Dictionary<int, string> s_indicesToNames = new();

    /// <summary>
    /// Equal names always yield equal indices, so IDs built separately from the same string compare
    /// equal.
    /// </summary>
    public BulletComponentID(string name)
    {
        _index = GetIndex(name);
    }

    [GenericConstructor]
    private BulletComponentID(GenericSerialReader reader)
    {
        string name = reader.Read<string>();
        _index = GetIndex(name);
    }

    public override bool Equals(object? obj)
    {
        return obj is BulletComponentID id && Equals(id);
    }

    public bool Equals(BulletComponentID other)
    {
        return _index == other._index;
    }

    public override int GetHashCode()
    {
        return _index;
    }

    /// <summary>
    /// Compares by name with ordinal comparison, so sort order does not depend on which name was
    /// interned first.
    /// </summary>
    public int CompareTo(BulletComponentID other)
    {
        return string.CompareOrdinal(GetName(_index), GetName(other._index));
    }

    void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker)
    {
        writer.Write(GetName(_index));
    }

    int IPortableHashable.GetPortableHash(PortableHasher hasher)
    {
        return hasher.GetPortableHash(GetName(_index));
    }

    public override string ToString() => GetName(_index);

    public static bool operator==(BulletComponentID left, BulletComponentID right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(BulletComponentID left, BulletComponentID right)
    {
        return !left.Equals(right);
    }

    /// <summary>
    /// Both tables are updated under the lock so a reader never sees one without the other. Indices
    /// start at 1: the first new name gets Count 0 + 1 = 1, and the second gets 2.
    /// </summary>
    private static int GetIndex(string name)
    {
        lock (s_lockObj)
        {
            if (!s_namesToIndices.TryGetValue(name, out var index))
            {
                index = s_namesToIndices.Count + 1;
                s_namesToIndices.Add(name, index);
                s_indicesToNames.Add(index, name);
            }

            return index;
        }
    }

    private static string GetName(int index)
    {
        lock (s_lockObj)
        {
            return s_indicesToNames[index];
        }
    }

    public class EqualityComparer : IEqualityComparer<BulletComponentID>
    {
        public static readonly EqualityComparer Instance = new();

        private EqualityComparer() { }

        public bool Equals(BulletComponentID x, BulletComponentID y)
        {
            return x._index == y._index;
        }

        public int GetHashCode(BulletComponentID obj)
        {
            return obj._index;
        }
    }
}
