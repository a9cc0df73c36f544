/*
 * Edits strings with a single-line or multi-line text field, chosen by the MultiLine setting of
 * the member's EditableAttribute, or of EditableAttribute.Default when the member has none. The
 * same lookup picks the Inline or Below form factor, so the layout matches the field.
 */
using Halfling.Gui;
using Halfling.Gui.Quick;
using System;
using System.Reflection;

namespace Halfling.Developer.Editing.CustomEditors;

/// <summary>
/// Editor for <see cref="string"/> instances.
/// </summary>
[DefaultEditor]
public class StringEditor : EditorBase<string>
{
	/// <inheritdoc/>
	protected override EditorFormFactor GetEditorFormFactor(EditorFactory ef, MemberInfo? member, string curValue, string curPath, EditorFlags flags)
	{
		var editable = EditorHelpers.GetAttribute<EditableAttribute>(member) ?? EditableAttribute.Default;
		return !editable.MultiLine ? EditorFormFactor.Inline : EditorFormFactor.Below;
	}

	/// <inheritdoc/>
	protected override string OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo? member, string curValue, string curPath, EditorFlags flags)
	{
		// A null string is rejected here rather than shown as empty text.
		if (curValue == null) throw new ArgumentNullException(nameof(curValue));

		var editable = EditorHelpers.GetAttribute<EditableAttribute>(member) ?? EditableAttribute.Default;
		// The multi-line field grows with its content and shows only a horizontal scroll bar when
		// needed, never a vertical one.
		return editable.MultiLine
			? gui.TextEditField(TextEditField.Style.MultiLine, curValue,
				EditorHelpers.ReadOnly(flags),
				QuickWidgetModifiers.AutoHeight,
				QuickWidgetModifiers.HorizontalScrollBar(ScrollBarShowMode.WhenNeeded),
				QuickWidgetModifiers.VerticalScrollBar(ScrollBarShowMode.Never)
			)
			: gui.TextEditField(TextEditField.Style.SingleLine, curValue,
				EditorHelpers.ReadOnly(flags)
			);
	}
}
