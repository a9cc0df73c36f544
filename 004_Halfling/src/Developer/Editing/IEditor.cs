using System;
using System.Reflection;
using Halfling.Gui.Quick;

namespace Halfling.Developer.Editing;

/// <summary>
/// Draws the editor of values of the types it accepts. Classes marked
/// <see cref="DefaultEditorAttribute"/> are used by every <see cref="EditorFactory"/>.
/// </summary>
public interface IEditor
{
	bool CanEdit(EditorFactory ef, Type type, MemberInfo member);

	EditorFormFactor GetEditorFormFactor(EditorFactory ef, Type type, MemberInfo member, object curValue, string curPath, EditorFlags flags);

	/// <summary>
	/// Draws the editor; returns the edited value.
	/// </summary>
	object OnEditorGui(QuickGui gui, EditorFactory ef, Type type, MemberInfo member, object curValue, string curPath, EditorFlags flags);
}
