using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Developer.Editing;
using Halfling.Gui.Quick;
using Halfling.Serialization;
using System.Reflection;

namespace Garvetix.Generators.Ships.Editor;

[DefaultEditor]
// uses a dropdown allowing the choice of parts from ShipRules.Parts instead of configuring a PartRules object in full detail
internal class PartChoiceEditor : EditorBase<PartRules>
{
	protected override PartRules OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo member,
		PartRules curValue, string curPath, EditorFlags flags)
	{
		// The dropdown options are in the same order as ShipRules.Parts, so a selected index maps
		// straight to a part.
		List<string> partOptions = new List<string>(curValue.ShipRules.Parts.Select(p => p.NameKey.Text));
		// IndexOf returns -1 when the current value is not one of the listed parts.
		int curPartIdx = Array.IndexOf(curValue.ShipRules.Parts, curValue);

		gui.DropList(partOptions, ref curPartIdx, EditorHelpers.ReadOnly(flags));

		// With no valid selection, the first part is used so the field always holds an entry from
		// ShipRules.Parts.
		if (curPartIdx < 0)
			return curValue.ShipRules.Parts[0];
		
		return curValue.ShipRules.Parts[curPartIdx];
	}
}
