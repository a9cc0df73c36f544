using System;

namespace Halfling.Developer.Editing;

/// <summary>
/// Marks an <see cref="IEditor"/> (with a parameterless constructor) that every
/// <see cref="EditorFactory"/> uses.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class DefaultEditorAttribute : Attribute
{
}
