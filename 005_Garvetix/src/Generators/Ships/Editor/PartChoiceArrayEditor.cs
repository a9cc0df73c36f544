/*
 * Edits PartRules arrays by handing the layout and the per-item editing to a shared generic
 * ArrayEditor. It then fills any null slot with the first part in the current generator's
 * ShipRules.Parts. It depends on the surrounding SerialState operation carrying a ShipGenerator.
 */
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Developer.Editing;
using Halfling.Developer.Editing.CustomEditors;
using Halfling.Gui.Quick;
using Halfling.Serialization;
using System.Reflection;

namespace Garvetix.Generators.Ships.Editor;

[DefaultEditor]
// Editor for any array that chooses a part from ShipRules.Parts
internal class PartChoiceArrayEditor : EditorBase<PartRules[]>
{
	/// <summary>
	/// One static ArrayEditor serves every instance, because the array type is passed to it
	/// explicitly on each call.
	/// </summary>
	private static readonly ArrayEditor _arrayEditor = new();

	protected override EditorFormFactor GetEditorFormFactor(EditorFactory ef, MemberInfo member,
		PartRules[] curValue, string curPath, EditorFlags flags) =>
			_arrayEditor.GetEditorFormFactor(ef, typeof(PartRules[]), member, curValue, curPath, flags);

	protected override PartRules[] OnEditorGui(QuickGui gui, EditorFactory ef,
		MemberInfo member, PartRules[] curValue, string curPath, EditorFlags flags)
	{
		curValue = (PartRules[])_arrayEditor.OnEditorGui(gui, ef, typeof(PartRules[]), member, curValue, curPath, flags);

		for (int i = 0; i < curValue.Length; i++)
		{
			// Nulls are replaced rather than left for the part dropdown. That lookup needs a
			// ShipGenerator custom object and a non-empty Parts list.
			if (curValue[i] is null)
				curValue[i] = SerialState.CurrentOperation.GetCustomObject<ShipGenerator>().ShipRules.Parts[0];
		}

		return curValue;
	}
}
