/*
 * Turns any object into an int that depends only on its data. It tries pluggable hashers first,
 * then fixed rules for primitive types, then walks collections and reflected members. Each nested
 * value goes back through GetPortableHash, so the same order of rules holds at every depth. The
 * instance keeps the custom hasher list and a set of the reference objects still being hashed. An
 * object met again while it is in that set hashes as 0, which ends cycles; each entry is removed
 * as its call returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Halfling.PortableHashing.DefaultHashers;
using Halfling.Serialization;

namespace Halfling.PortableHashing
{
    /// <summary>
    /// Hashes values so that equal data gives the same number on every machine and in every run
    /// (unlike GetHashCode), for comparing rules and data between players.
    /// </summary>
    /// <remarks>
    /// A value is hashed by the first of: a registered custom hasher or a default one that accepts
    /// its type; its own <see cref="IPortableHashable"/>; the built-in rules for text, numbers,
    /// enums, collections and dictionaries; its members marked [PortableHash] (or, on a type
    /// without any, its [Serialize] members), for [ReflectivePortableHashing] types and others.
    /// </remarks>
    public class PortableHasher
    {
        /// <summary>
        /// These drive every combining step: start at 17, then hash = hash * 23 + next, wrapping on
        /// overflow.
        /// </summary>
        private const int Seed = 17;
        private const int Factor = 23;

        private static readonly IPortableHasher[] s_defaultHashers =
        {
            new ColorHasher(), new PointHasher(), new PointFHasher(), new SizeHasher(), new SizeFHasher(),
        };

        private readonly List<IPortableHasher> _customHashers = new List<IPortableHasher>();
        /// <summary>
        /// Compares by reference, so two distinct but equal objects are not mistaken for a cycle.
        /// </summary>
        private readonly HashSet<object> _inProgress = new HashSet<object>(ReferenceEqualityComparer.Instance);

        public PortableHasher()
        {
        }

        /// <summary>
        /// Adds a hasher asked before the default ones.
        /// </summary>
        public void RegisterCustomHasher(IPortableHasher hasher)
        {
            // Inserting at the front means the most recently registered hasher wins when several
            // accept the same type.
            _customHashers.Insert(0, hasher ?? throw new ArgumentNullException(nameof(hasher)));
        }

        public int GetPortableHash(object? obj, MemberInfo? member = null)
        {
            // Null hashes as 0, the same as false, zero and a detected cycle.
            if (obj == null)
                return 0;
            var type = obj.GetType();

            // The first hasher whose CanPortableHash accepts the runtime type decides the whole
            // hash, ahead of IPortableHashable and every built-in rule.
            foreach (var hasher in _customHashers.Concat(s_defaultHashers))
            {
                if (hasher.CanPortableHash(this, type))
                    return hasher.GetPortableHash(this, obj, type);
            }

            switch (obj)
            {
                case IPortableHashable hashable:
                    return hashable.GetPortableHash(this, member);
                case string s:
                    return HashString(s);
                case bool b:
                    return b ? 1 : 0;
                case char c:
                    return c;
                case byte or sbyte or short or ushort or int:
                    return Convert.ToInt32(obj, System.Globalization.CultureInfo.InvariantCulture);
                case uint u:
                    return unchecked((int)u);
                case long l:
                    // Folds the high word into the low: 0x1_0000_0002 gives 2 ^ 1 = 3.
                    return unchecked((int)l ^ (int)(l >> 32));
                case ulong ul:
                    return unchecked((int)ul ^ (int)(ul >> 32));
                case float f:
                    // -0 compares equal to 0, so it is turned into +0 first and both give the same
                    // bits.
                    return BitConverter.SingleToInt32Bits(f == 0f ? 0f : f);
                case double d:
                    // Goes back through the long rule, so a double folds its 64 bits the same way.
                    return GetPortableHash(BitConverter.DoubleToInt64Bits(d == 0d ? 0d : d));
                case decimal m:
                    return decimal.GetBits(m).Aggregate(Seed, (h, part) => unchecked(h * Factor + part));
                case Enum e:
                    // Uses the numeric value widened to long, not the name: a member with value 5
                    // hashes as 5.
                    return GetPortableHash(Convert.ToInt64(e, System.Globalization.CultureInfo.InvariantCulture));
                case Type t:
                    // The full name is hashed as text, so the result does not depend on runtime
                    // handles.
                    return HashString(t.FullName ?? t.Name);
            }

            // Value types are not tracked; only references can lead back to an object already
            // being hashed.
            if (!type.IsValueType && !_inProgress.Add(obj))
                return 0;
            try
            {
                if (obj is IDictionary dictionary)
                {
                    // Entries are combined without regard to their order.
                    var hash = Seed;
                    foreach (DictionaryEntry entry in dictionary)
                        hash = unchecked(hash + (GetPortableHash(entry.Key) * Factor ^ GetPortableHash(entry.Value, member)));
                    return hash;
                }
                if (obj is IEnumerable enumerable)
                {
                    var hash = Seed;
                    foreach (var item in enumerable)
                        hash = unchecked(hash * Factor + GetPortableHash(item, member));
                    return hash;
                }
                return HashMembers(obj, type);
            }
            finally
            {
                // The finally block runs on every exit, including exceptions, so the same object
                // met later in another branch is hashed normally.
                if (!type.IsValueType)
                    _inProgress.Remove(obj);
            }
        }

        private int HashMembers(object obj, Type type)
        {
            var hash = Seed;
            foreach (var m in GetHashedMembers(type))
            {
                // Each member is passed along, so a nested IPortableHashable can see which member
                // holds it.
                var value = m is FieldInfo f ? f.GetValue(obj) : ((PropertyInfo)m).GetValue(obj);
                hash = unchecked(hash * Factor + GetPortableHash(value, m));
            }
            return hash;
        }

        private static IEnumerable<MemberInfo> GetHashedMembers(Type type)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // Sorted by ordinal name, so the order, and with it the hash, does not depend on the
            // order reflection returns.
            var members = type.GetFields(flags).Cast<MemberInfo>()
                .Concat(type.GetProperties(flags).Where(p => p.GetIndexParameters().Length == 0))
                .OrderBy(m => m.Name, StringComparer.Ordinal)
                .ToList();
            var marked = members.Where(m => m.IsDefined(typeof(PortableHashAttribute), true)).ToList();
            // Members marked [PortableHash], when any exist, replace the [Serialize] ones
            // entirely. With neither, nothing is hashed and the result is the seed 17.
            return marked.Count > 0 ? marked : members.Where(m => m.IsDefined(typeof(SerializeAttribute), true));
        }

        /// <summary>
        /// FNV-1a over the UTF-16 code units.
        /// </summary>
        private static int HashString(string s)
        {
            unchecked
            {
                // The unsigned offset basis is reinterpreted as int, and the multiply wraps inside
                // unchecked.
                var hash = (int)2166136261;
                foreach (var c in s)
                {
                    hash ^= c;
                    hash *= 16777619;
                }
                return hash;
            }
        }
    }
}
