using System;

namespace Halfling.Developer.Editing;

/// <summary>
/// Makes the editors show a type's members: with Explicit only those marked
/// <see cref="EditableAttribute"/>, otherwise every public field and settable property.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public class ReflectiveEditingAttribute : Attribute
{
	public bool Explicit { get; set; }
}
