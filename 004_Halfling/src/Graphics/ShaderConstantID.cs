using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Halfling.Graphics;

/// <summary>
/// A number standing for the name of a shader constant, so constants are set and looked up without
/// comparing strings. One name gives one ID, whatever its type; each (name, type) pair must be
/// allocated before it is looked up. IDs are shared by every shader.
/// </summary>
public readonly struct ShaderConstantID : IEquatable<ShaderConstantID>
{
	private sealed class IDEqualityComparer : IEqualityComparer<ShaderConstantID>
	{
		public bool Equals(ShaderConstantID x, ShaderConstantID y) => x._index == y._index;
		public int GetHashCode(ShaderConstantID obj) => obj._index;
	}

	/// <summary>
	/// Compares IDs without boxing them, for dictionaries keyed by ID.
	/// </summary>
	public static readonly IEqualityComparer<ShaderConstantID> EqualityComparer = new IDEqualityComparer();

	private static readonly object s_lock = new();
	private static readonly Dictionary<string, int> s_indices = new();
	private static readonly List<string> s_names = new();
	private static readonly HashSet<(int, ShaderConstantType)> s_allocated = new();

	private readonly int _index;

	private ShaderConstantID(int index)
	{
		_index = index;
	}

	/// <summary>
	/// Gets the ID of a constant's name and type, making one when the name is new. Allocating the
	/// same name and type again gives the same ID.
	/// </summary>
	public static ShaderConstantID Allocate(string name, ShaderConstantType type)
	{
		if(name is null) throw new ArgumentNullException(nameof(name));

		lock(s_lock)
		{
			if(!s_indices.TryGetValue(name, out int index))
			{
				index = s_names.Count;
				s_names.Add(name);
				s_indices.Add(name, index);
			}

			s_allocated.Add((index, type));
			return new ShaderConstantID(index);
		}
	}

	/// <summary>
	/// Gets the ID of an allocated name and type.
	/// </summary>
	/// <exception cref="KeyNotFoundException">The name was never allocated with that type.</exception>
	public static ShaderConstantID Lookup(string name, ShaderConstantType type)
	{
		if(!TryLookup(name, type, out var id)) throw new KeyNotFoundException($"No shader constant '{name}' of type {type} was allocated.");
		return id;
	}

	public static bool TryLookup(string name, ShaderConstantType type, out ShaderConstantID id)
	{
		if(name is null) throw new ArgumentNullException(nameof(name));

		lock(s_lock)
		{
			if(s_indices.TryGetValue(name, out int index) && s_allocated.Contains((index, type)))
			{
				id = new ShaderConstantID(index);
				return true;
			}
		}

		id = default;
		return false;
	}

	/// <summary>
	/// The name this ID was allocated with for a type.
	/// </summary>
	/// <exception cref="KeyNotFoundException">This ID was never allocated with that type.</exception>
	public string GetConstantName(ShaderConstantType type)
	{
		lock(s_lock)
		{
			if(!s_allocated.Contains((_index, type))) throw new KeyNotFoundException($"Shader constant '{s_names[_index]}' was not allocated with type {type}.");
			return s_names[_index];
		}
	}

	public bool Equals(ShaderConstantID other) => _index == other._index;
	public override bool Equals([NotNullWhen(true)] object? obj) => obj is ShaderConstantID other && Equals(other);
	public override int GetHashCode() => _index;

	public static bool operator ==(ShaderConstantID a, ShaderConstantID b) => a._index == b._index;
	public static bool operator !=(ShaderConstantID a, ShaderConstantID b) => a._index != b._index;

	public override string ToString()
	{
		lock(s_lock)
		{
			return _index < s_names.Count ? s_names[_index] : "(none)";
		}
	}
}
