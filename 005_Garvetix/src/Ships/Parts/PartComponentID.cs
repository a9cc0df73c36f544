/*
 * Interns component names into a process-wide table, so each PartComponentID holds only an int
 * index. Equality and hashing compare that index, while ordering, serialization, portable hashing
 * and ToString map it back to its name. Indices are handed out in the order names are first seen,
 * so the same name can get a different index in another run; the saved and hashed forms therefore
 * use the name.
 */
using System;
using System.Collections.Generic;
using Halfling.Performance;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

#pragma warning disable 1591

namespace Garvetix.Ships.Parts
{
	// Uniquely identifies a PartComponent by name.
	// Can be serialized directly.
	internal struct PartComponentID : IEquatable<PartComponentID>, IComparable<PartComponentID>, IGenericSerializable, IPortableHashable
	{
		/// <summary>
		/// Guards both dictionaries, which must always stay exact inverses of each other.
		/// </summary>
		static readonly LockObject s_lockObj = new LockObject();
		static readonly Dictionary<string, int> s_namesToIndices = new Dictionary<string, int>();
		static readonly Dictionary<int, string> s_indicesToNames = new Dictionary<int, string>();

		readonly int _index;

		public PartComponentID(string name)
		{
			_index = GetIndex(name);
		}
		[GenericConstructor]
		PartComponentID(GenericSerialReader reader)
		{
			string name = reader.Read<string>();
			_index = GetIndex(name);
		}
		public override bool Equals(object obj)
		{
			if (obj is PartComponentID)
			{
				PartComponentID other = (PartComponentID)obj;
				return Equals(other);
			}
			return false;
		}
		public bool Equals(PartComponentID other)
		{
			return _index == other._index;
		}
		public override int GetHashCode()
		{
			return _index;
		}
		public int CompareTo(PartComponentID other)
		{
			// Orders by name with an ordinal comparison, not by index, so the sort order does not
			// depend on which name was interned first.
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
		public override string ToString()
		{
			return GetName(_index);
		}

		public static bool operator ==(PartComponentID left, PartComponentID right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(PartComponentID left, PartComponentID right)
		{
			return !left.Equals(right);
		}

		static int GetIndex(string name)
		{
			lock (s_lockObj)
			{
				int result;
				if (!s_namesToIndices.TryGetValue(name, out result))
				{
					// The first new name gets 1, the next 2, and so on; index 0 is never assigned.
					result = s_namesToIndices.Count + 1;
					s_namesToIndices.Add(name, result);
					s_indicesToNames.Add(result, name);
				}
				return result;
			}
		}
		static string GetName(int index)
		{
			// A default PartComponentID holds index 0, which has no name, so this lookup throws
			// KeyNotFoundException for it.
			lock (s_lockObj)
				return s_indicesToNames[index];
		}

		/// <summary>
		/// Uses the same index comparison as Equals, through one shared instance.
		/// </summary>
		public class EqualityComparer : IEqualityComparer<PartComponentID>
		{
			private EqualityComparer()
			{
			}

			public bool Equals(PartComponentID x, PartComponentID y)
			{
				return x._index == y._index;
			}

			public int GetHashCode(PartComponentID obj)
			{
				return obj._index;
			}

			public static readonly EqualityComparer Instance = new EqualityComparer();
		}
	}
}

#pragma warning restore 1591
#pragma warning restore 169
#pragma warning restore 219
