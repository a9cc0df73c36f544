/*
 * Draws an immediate-mode editor for one-dimensional arrays. It shows a length field, then each
 * element through the factory's editor with an index label and a per-element context menu, and
 * then an add button. Element edits are written into the current array in place. After the
 * elements are drawn, at most one structural change is applied per call, checked in this order:
 * length change, delete, insert, move. Any structural change except a move allocates a new array,
 * so callers must store the returned value. The ReadOnly flag hides the menus and add button, and
 * ElementsNullable decides whether new slots get created instances or stay default.
 */
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.WidgetModifiers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;

namespace Halfling.Developer.Editing.CustomEditors;

/// <summary>
/// Editor for arrays.
/// </summary>
[DefaultEditor]
public class ArrayEditor : IEditor
{
	/// <inheritdoc/>
	public bool CanEdit(EditorFactory ef, Type type, MemberInfo member)
		=> type.IsArray && type.GetArrayRank() == 1;

	/// <inheritdoc/>
	public EditorFormFactor GetEditorFormFactor(EditorFactory ef, Type type, MemberInfo member, object curValue, string curPath, EditorFlags flags)
		=> EditorFormFactor.ExpandableBelowOrPopout;

	/// <inheritdoc/>
	public object OnEditorGui(QuickGui gui, EditorFactory ef, Type type, MemberInfo member, object curValue, string curPath, EditorFlags flags)
	{
		// Get the info from the array
		if (curValue == null) throw new ArgumentNullException(nameof(curValue));

		// The element type comes from the declared type rather than from curValue, so curValue
		// must be an array of that element type for the copies below.
		var array = (Array)curValue;
		var elementType = type.GetElementType()!;
		var isReadOnly = (flags & EditorFlags.ReadOnly) != 0;

		// Allow the user to change the length
		uint newLength;
		using (gui.InlineLabelLayout("Length"))
		{
			// The value returned here becomes the target length; if it differs from the current
			// length it overrides every menu action chosen in the same call.
			newLength = gui.UInt32EditField((uint)array.Length,
				EditorHelpers.ReadOnly(flags),
				isReadOnly ? QuickWidgetModifiers.ToolTip("Cannot change length because the array reference is read-only.") : null
			);
		}

		// Handle element deletion
		int? deleteIndex = null;
		int? insertBeforeIndex = null;
		(int fromIndex, int toIndex)? moveElement = null;

		// Layout each element
		for (int i = 0; i < array.Length; i++)
		{
			// Context menu for element options (delete, etc)
			ContextMenuRef cmRef = null!;
			// When read-only, no context menu is built and cmRef stays null, which is what gets
			// passed to the label wrapper.
			if (!isReadOnly)
			{
				using var _0 = gui.ContextMenu(out cmRef);
				if (gui.MenuItem("Delete")) deleteIndex = i;
				if (gui.MenuItem("Insert Before")) insertBeforeIndex = i;
				if (i > 0 && gui.MenuItem("Move Up")) moveElement = (i, i - 1);
				// Move Down is only offered when the element is not the last one, so the swap
				// target is always in range.
				if (i < (array.Length - 1) && gui.MenuItem("Move Down")) moveElement = (i, i + 1);
			}

			// Update the element
			var elementFlags = EditorFlags.None;
			// The Elements flags on the array become plain Nullable and Polymorphic flags for each
			// element's own editor.
			if ((flags & EditorFlags.ElementsNullable) != 0) elementFlags |= EditorFlags.Nullable;
			if ((flags & EditorFlags.ElementsPolymorphic) != 0) elementFlags |= EditorFlags.Polymorphic;

			// The path keys per-element GUI state, for example "root.items" with i = 2 gives
			// "root.items.2".
			var elementPath = curPath + "." + i.ToString();
			var elementValue = array.GetValue(i);
			var elementFormFactor = ef.GetEditorFormFactor(elementType, null, elementValue, elementPath, flags);
			// With the InlineSmallLabel form factor the label is just the index, such as "2".
			// Other form factors also append the value's text, such as "2 Foo".
			if (elementFormFactor == EditorFormFactor.Default) elementFormFactor = EditorFormFactor.InlineSmallLabel;
			var elementLabel = elementFormFactor == EditorFormFactor.InlineSmallLabel ? i.ToString() : $"{i} {elementValue}";

			elementValue = EditorHelpers.WrapWithLabeledFormFactor(gui, ef,
				elementLabel,
				elementValue,
				elementPath,
				elementFormFactor,
				() => ef.OnEditorGui(gui, elementType, null, elementValue, elementPath, elementFlags),
				cmRef, EditorHelpers.ContextMenuTooltip
			);
			// Elements are written back into the array as it was before any resize below, so that
			// edits made this call carry over when Array.Copy moves them.
			array.SetValue(elementValue, i);
		}

		// Allow the user to add a new element
		var newInstanceType = elementType;
		if (!isReadOnly)
		{
			// The subclass picker appears only when elements cannot be null and the element type
			// carries EditorInstantiateSubclassesAttribute.
			if ((flags & EditorFlags.ElementsNullable) == 0 && Attribute.IsDefined(elementType, typeof(EditorInstantiateSubclassesAttribute)))
			{
				using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.DisableAutoHeight, QuickWidgetModifiers.Height(28)))
				{
					var subclasses = new List<Type>(EditorHelpers.GetInstantiatableSubclassesOf(elementType));
					if (subclasses.Count > 0)
					{
						var subclassNames = new List<string>(subclasses.Select(subclass => subclass.Name));
						// The chosen subclass name persists across frames under a path-based key
						// and defaults to the first subclass.
						var curSelectedType = gui.GetVariable(curPath + ".selectedNewInstanceType", subclassNames[0]);
						var curSelectedIndex = subclassNames.IndexOf(curSelectedType);
						if (gui.Button(" Add One ", QuickWidgetModifiers.AutoWidth))
						{
							// Adding works by raising newLength, so the resize branch appends the
							// slot. newInstanceType then applies only to slots that branch
							// creates.
							newLength++;
							newInstanceType = subclasses[curSelectedIndex];
						}
						gui.DropList(subclassNames, ref curSelectedIndex, QuickWidgetModifiers.Width(300));
						curSelectedType.Value = curSelectedIndex >= 0 ? subclassNames[curSelectedIndex] : "";
					}
				}
			}
			else if (gui.Button("Add One")) newLength++;
		}

		// Resize the array to the new length
		if (newLength != array.Length)
		{
			// Growing from 3 to 5 copies 3 elements, then fills indices 3 and 4 unless elements
			// are nullable. Shrinking from 5 to 3 keeps the first 3 elements.
			var newArray = Array.CreateInstance(elementType, newLength);
			Array.Copy(array, newArray, Mathx.Min(newLength, array.Length));
			if ((flags & EditorFlags.ElementsNullable) == 0)
			{
				for (int i = array.Length; i < newArray.Length; i++)
					newArray.SetValue(EditorHelpers.CreateNewInstanceOf(newInstanceType), i);
			}
			array = newArray;
		}

		// Delete an element
		else if (deleteIndex != null)
		{
			// For example, deleting index 1 from length 4 gives a new length of 3. It copies
			// element 0, then copies 2 elements from index 2 into positions 1 and 2.
			var newArray = Array.CreateInstance(elementType, array.Length - 1);
			Array.Copy(array, 0, newArray, 0, deleteIndex.Value);
			Array.Copy(array, deleteIndex.Value + 1, newArray, deleteIndex.Value, (newArray.Length - deleteIndex.Value));
			array = newArray;
		}

		// Insert an element before another element
		else if (insertBeforeIndex != null)
		{
			// For example, inserting before index 1 in length 4 gives a new length of 5. Element 0
			// is copied, elements 1 to 3 shift to 2 to 4, and slot 1 is filled or left default.
			var newArray = Array.CreateInstance(elementType, array.Length + 1);
			Array.Copy(array, 0, newArray, 0, insertBeforeIndex.Value);
			Array.Copy(array, insertBeforeIndex.Value, newArray, insertBeforeIndex.Value + 1, array.Length - insertBeforeIndex.Value);
			if ((flags & EditorFlags.ElementsNullable) == 0)
				newArray.SetValue(EditorHelpers.CreateNewInstanceOf(elementType), insertBeforeIndex.Value);
			array = newArray;
		}

		// Move an element up or down
		else if (moveElement != null)
		{
			// A move is a swap of two neighbours done in place, so the same array is returned.
			var fromIndex = moveElement.Value.fromIndex;
			var toIndex = moveElement.Value.toIndex;
			var fromValue = array.GetValue(fromIndex);
			array.SetValue(array.GetValue(toIndex), fromIndex);
			array.SetValue(fromValue, toIndex);
		}

		// The result is either the original array or the newly allocated one, depending on which
		// branch ran.
		return array;
	}
}
