using System.Reflection;
using Halfling.Gui.Quick;

namespace Halfling.Developer.Editing;

/// <summary>
/// A value that draws its own editor.
/// </summary>
public interface IEditable
{
	EditorFormFactor GetEditorFormFactor(EditorFactory ef, MemberInfo member, string curPath, EditorFlags flags);

	/// <summary>
	/// Draws the editor; returns the edited value (this one, or a new one for value types and
	/// replacements).
	/// </summary>
	object OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo member, string curPath, EditorFlags flags);
}
