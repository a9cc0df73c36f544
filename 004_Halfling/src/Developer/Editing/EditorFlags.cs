using System;

namespace Halfling.Developer.Editing;

/// <summary>
/// How a value may be edited.
/// </summary>
[Flags]
public enum EditorFlags
{
	None = 0,
	/// <summary>The value is shown but cannot be changed.</summary>
	ReadOnly = 1 << 0,
	/// <summary>The value may be null.</summary>
	Nullable = 1 << 1,
	/// <summary>The value may be of a type derived from the declared one.</summary>
	Polymorphic = 1 << 2,
	/// <summary>The elements of the value (a collection) may be null.</summary>
	ElementsNullable = 1 << 3,
	/// <summary>The elements of the value (a collection) may be of derived types.</summary>
	ElementsPolymorphic = 1 << 4,

	Default = None,
	NONE = None,
}
