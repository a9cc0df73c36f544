/*
 * Interns names as small integers per T, so an ID<T> is only an int index that compares and hashes
 * cheaply, while it serialises, hashes portably and prints by name. GetIndex and GetName share two
 * static dictionaries under one lock. Each closed generic type has its own tables, so the same
 * name gets separate indices for different T. Indices depend on registration order, so only the
 * name is written out.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Reflection;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Logging;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectText;
using Halfling.Performance;

namespace Garvetix.Data
{
	readonly struct ID<T> : IEquatable<ID<T>>, IComparable<ID<T>>, IGenericSerializable, IPortableHashable
	{
		public ID(string name)
		{
			_index = GetIndex(name);			
		}

		[GenericConstructor]
		ID(GenericSerialReader reader)
		{
			var name = reader.Read<string>();
			_index = GetIndex(name);
		}

		public override bool Equals(object obj)
		{
			if (obj is ID<T> id)
			{
				return Equals(id);
			}
			return false;
		}

		public override int GetHashCode()
		{
			// The index is unique per name, so it serves as the hash code, but it can differ
			// between runs; the portable hash uses the name instead.
			return _index;
		}

		public int CompareTo(ID<T> other)
		{
			if (_index == other._index)
			{
				return 0;
			}
			// Equal indices short-circuit; otherwise the order is ordinal by name, not by
			// registration order.
			return String.CompareOrdinal(GetName(_index), GetName(other._index));
		}

		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, MemberInfo member)
		{
			// Written as the name so that the reader constructor re-interns it in the loading
			// process.
			writer.Write(GetName(_index), progressTracker: null, member: null);
		}

		int IPortableHashable.GetPortableHash(PortableHasher hasher, MemberInfo member)
		{
			return hasher.GetPortableHash(GetName(_index));
		}

		public override string ToString()
		{
			return GetName(_index);
		}

		static readonly LockObject s_lockObj = new LockObject();
		static readonly Dictionary<string, int> s_namesToIndices = new Dictionary<string, int>();
		static readonly Dictionary<int, string> s_indicesToNames = new Dictionary<int, string>();

		public static bool operator ==(ID<T> left, ID<T> right) => left.Equals(right);

		public static bool operator !=(ID<T> left, ID<T> right) => !left.Equals(right);

		private static int GetIndex(string name)
		{
			// An empty name is never registered and maps to 0, which GetName turns back into an
			// empty string, so default(ID<T>) stands for the empty name.
			if (name.Length == 0)
			{
				return 0;
			}

			lock (s_lockObj)
			{
				if (!s_namesToIndices.TryGetValue(name, out int index))
				{
					// Indices start at 1 and grow with each new name: the first name gets 1, the
					// second 2.
					index = s_namesToIndices.Count + 1;
					s_namesToIndices.Add(name, index);
					s_indicesToNames.Add(index, name);
				}

				return index;
			}
		}

		private static string GetName(int index)
		{
			if (index == 0)
			{
				return String.Empty;
			}

			lock (s_lockObj)
			{
				try
				{
					return s_indicesToNames[index];
				}
				catch
				{
					Logger.Log("Type: " + typeof(T));
					Logger.Log("Index: " + index);
					throw;
				}
			}
		}

		private readonly int _index;
		public bool Equals(ID<T> other)
		{
			return _index == other._index;
		}
	}
}
