namespace Halfling.Developer.Editing;

/// <summary>
/// Another name of <see cref="ReflectiveEditingAttribute"/>; the editors treat both alike.
/// </summary>
public class ReflectiveEditableAttribute : ReflectiveEditingAttribute
{
}
