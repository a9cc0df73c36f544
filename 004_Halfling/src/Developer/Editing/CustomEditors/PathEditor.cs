using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.IO;
using System.Reflection;

namespace Halfling.Developer.Editing.CustomEditors;

/// <summary>
/// Editor for <see cref="FilePath"/> instances.
/// </summary>
[DefaultEditor]
public class PathEditor : EditorBase<FilePath>
{
	/// <inheritdoc/>
	protected override FilePath? OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo? member, FilePath? curValue, string curPath, EditorFlags flags)
	{
		// A null path shows as empty text.
		var pathText = gui.TextEditField(TextEditField.Style.SingleLine, curValue == null ? "" : (string)curValue, EditorHelpers.ReadOnly(flags));
		try
		{
			// Clearing the field yields null. Text that the FilePath conversion rejects leaves the
			// previous value unchanged.
			curValue = string.IsNullOrEmpty(pathText) ? null : (FilePath)pathText;
		}
		catch
		{
			// Ignore the user's input if it's not a valid FilePath.
			// This is somewhat hacky, but better than throwing an exception, which would obviously be pretty bad.
		}
		return curValue;
	}
}
