using System;
using System.Reflection;
using Halfling.Gui.Quick;

namespace Halfling.Developer.Editing;

/// <summary>
/// An <see cref="IEditor"/> of the values of exactly type <typeparamref name="T"/>.
/// </summary>
public abstract class EditorBase<T> : IEditor
{
	/// <inheritdoc/>
	public virtual bool CanEdit(EditorFactory ef, Type type, MemberInfo member) => type == typeof(T);

	EditorFormFactor IEditor.GetEditorFormFactor(EditorFactory ef, Type type, MemberInfo member, object curValue, string curPath, EditorFlags flags)
		=> GetEditorFormFactor(ef, member, (T)curValue, curPath, flags);

	object IEditor.OnEditorGui(QuickGui gui, EditorFactory ef, Type type, MemberInfo member, object curValue, string curPath, EditorFlags flags)
		=> OnEditorGui(gui, ef, member, (T)curValue, curPath, flags)!;

	/// <summary>
	/// Inline unless overridden.
	/// </summary>
	protected virtual EditorFormFactor GetEditorFormFactor(EditorFactory ef, MemberInfo? member, T curValue, string curPath, EditorFlags flags)
		=> EditorFormFactor.Inline;

	/// <summary>
	/// Draws the editor; returns the edited value.
	/// </summary>
	protected abstract T OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo? member, T curValue, string curPath, EditorFlags flags);
}
