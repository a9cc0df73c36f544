using System;

namespace Halfling.Developer.Editing;

/// <summary>
/// Marks a field or property that the editors show.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class EditableAttribute : Attribute
{
	/// <summary>
	/// The settings of a member without the attribute.
	/// </summary>
	public static readonly EditableAttribute Default = new EditableAttribute();

	/// <summary>
	/// The label shown; the member's name when null.
	/// </summary>
	public string? Name { get; set; }

	/// <summary>
	/// For strings: edited in a box of several lines.
	/// </summary>
	public bool MultiLine { get; set; } = true;

	/// <summary>
	/// The value may be null.
	/// </summary>
	public bool Nullable { get; set; }

	/// <summary>
	/// The elements of the value (a collection) may be of derived types.
	/// </summary>
	public bool ElementsPolymorphic { get; set; }
}
