/*
 * Provides the same list-editing interface as the array editor for List<T>, ListDataSource<T> and
 * IList<T> values. The non-generic entry point uses reflection to call a generic static method, so
 * that elements are read and written with their real type. That method edits elements in place,
 * then applies at most one structural change: count change, delete, insert or move, in that order.
 * The list instance itself is mutated and returned. Unlike the array editor, there is no read-only
 * handling, and count changes add or remove items at the end.
 */
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.WidgetModifiers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Halfling.Developer.Editing.CustomEditors;

/// <summary>
/// Editor for generic <c>List&lt;T&gt;</c> and <c>IList&lt;T&gt;</c> instances.
/// </summary>
[DefaultEditor]
public class GenericListEditor : IEditor
{
	/// <inheritdoc/>
	public bool CanEdit(EditorFactory ef, Type type, MemberInfo member)
		=> type.IsGenericType && !type.ContainsGenericParameters && !type.IsGenericTypeDefinition && (
			type.GetGenericTypeDefinition() == typeof(List<>) ||
			type.GetGenericTypeDefinition() == typeof(ListDataSource<>) ||
			type.GetGenericTypeDefinition() == typeof(IList<>)
		);

	/// <inheritdoc/>
	public EditorFormFactor GetEditorFormFactor(EditorFactory ef, Type type, MemberInfo member, object curValue, string curPath, EditorFlags flags)
		=> EditorFormFactor.ExpandableBelowOrPopout;

	/// <inheritdoc/>
	public object OnEditorGui(QuickGui gui, EditorFactory ef, Type type, MemberInfo member, object curValue, string curPath, EditorFlags flags)
	{
		// For example, List<int> yields the single argument int, which both closes the generic
		// method and is passed as the element type.
		var gmArgs = type.GetGenericArguments()!;
		// The private method is found by name, so renaming OnListEditorGui breaks this lookup at
		// runtime.
		var method = typeof(GenericListEditor).GetMethod("OnListEditorGui", BindingFlags.Static | BindingFlags.NonPublic)!.MakeGenericMethod(gmArgs);
		return method.Invoke(null, new object[] { gui, ef, gmArgs[0], curValue, curPath, flags })!;
	}

	/// <summary>
	/// The list is changed in place: adds, removes, inserts and swaps all act on the caller's
	/// instance.
	/// </summary>
	private static IList<TElement> OnListEditorGui<TElement>(QuickGui gui, EditorFactory ef, Type elementType, IList<TElement> list, string curPath, EditorFlags flags)
	{
		// Allow the user to change the list length
		uint newCount;
		// The returned count only takes effect if it differs from list.Count, and then it wins
		// over menu actions chosen in the same call.
		using (gui.InlineLabelLayout("Count"))
			newCount = gui.UInt32EditField((uint)list.Count);

		// Handle element deletion
		int? deleteIndex = null;
		int? insertBeforeIndex = null;
		(int fromIndex, int toIndex)? moveElement = null;

		// Layout each element
		for (int i = 0; i < list.Count; i++)
		{
			// Context menu for element options (delete, etc)
			ContextMenuRef cmRef;
			// The context menu is always built here, regardless of flags, so every element offers
			// delete, insert and move.
			using (gui.ContextMenu(out cmRef))
			{
				if (gui.MenuItem("Delete")) deleteIndex = i;
				if (gui.MenuItem("Insert Before")) insertBeforeIndex = i;
				if (i > 0 && gui.MenuItem("Move Up")) moveElement = (i, i - 1);
				if (i < (list.Count - 1) && gui.MenuItem("Move Down")) moveElement = (i, i + 1);
			}

			var elementFlags = EditorFlags.None;
			if ((flags & EditorFlags.ElementsNullable) != 0) elementFlags |= EditorFlags.Nullable;
			if ((flags & EditorFlags.ElementsPolymorphic) != 0) elementFlags |= EditorFlags.Polymorphic;

			var elementPath = curPath + "." + i.ToString();
			var elementValue = list[i];
			// The factory's Default form factor is turned into InlineSmallLabel, giving an
			// index-only label; other form factors get "index value".
			var elementFormFactor = ef.GetEditorFormFactor(elementType, null, elementValue, elementPath, flags);
			if (elementFormFactor == EditorFormFactor.Default) elementFormFactor = EditorFormFactor.InlineSmallLabel;
			var elementLabel = elementFormFactor == EditorFormFactor.InlineSmallLabel ? i.ToString() : $"{i} {elementValue}";

			// The cast back to TElement assumes the element editor returns a value of the element
			// type, or null.
			elementValue = (TElement)EditorHelpers.WrapWithLabeledFormFactor(gui, ef,
				elementLabel,
				elementValue,
				elementPath,
				elementFormFactor,
				() => ef.OnEditorGui(gui, elementType, null, elementValue, elementPath, elementFlags),
				cmRef, EditorHelpers.ContextMenuTooltip
			);
			// The write-back happens before any structural change, so it always targets index i of
			// the unchanged list.
			list[i] = elementValue;
		}

		// Allow the user to add a new element
		var newInstanceType = elementType;
		// The subclass picker appears only when elements are not nullable and the element type
		// carries EditorInstantiateSubclassesAttribute.
		if ((flags & EditorFlags.ElementsNullable) == 0 && Attribute.IsDefined(elementType, typeof(EditorInstantiateSubclassesAttribute)))
		{
			using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.DisableAutoHeight, QuickWidgetModifiers.Height(28)))
			{
				var subclasses = new List<Type>(EditorHelpers.GetInstantiatableSubclassesOf(elementType));
				if (subclasses.Count > 0)
				{
					var subclassNames = new List<string>(subclasses.Select(subclass => subclass.Name));
					// The selected subclass name persists across frames under a path-based key,
					// starting at the first subclass.
					var curSelectedType = gui.GetVariable(curPath + ".selectedNewInstanceType", subclassNames[0]);
					var curSelectedIndex = subclassNames.IndexOf(curSelectedType);
					if (gui.Button(" Add One ", QuickWidgetModifiers.AutoWidth))
					{
						newCount++;
						newInstanceType = subclasses[curSelectedIndex];
					}
					gui.DropList(subclassNames, ref curSelectedIndex, QuickWidgetModifiers.Width(300));
					curSelectedType.Value = curSelectedIndex >= 0 ? subclassNames[curSelectedIndex] : "";
				}
			}
		}
		else if (gui.Button("Add One")) newCount++;

		// Modify the list
		if (newCount > list.Count)
		{
			// For example, going from count 2 to 4 adds two items, each a new instance of
			// newInstanceType or default when nullable.
			do
			{
				if ((flags & EditorFlags.ElementsNullable) == 0)
					list.Add((TElement)EditorHelpers.CreateNewInstanceOf(newInstanceType));
				else
					list.Add(default!);
			}
			while (newCount > list.Count);
		}
		else if (newCount < list.Count)
		{
			// Removal is always from the end, so shrinking from 5 to 3 removes index 4 and then
			// index 3.
			do
			{
				list.RemoveAt(list.Count - 1);
			}
			while (newCount < list.Count);
		}
		else if (deleteIndex != null)
		{
			// A delete only runs when the count is unchanged, so the index recorded during the
			// loop is still valid.
			list.RemoveAt(deleteIndex.Value);
		}
		else if (insertBeforeIndex != null)
		{
			// Items at and after the index shift up by one; the new slot gets a fresh element-type
			// instance or default.
			if ((flags & EditorFlags.ElementsNullable) == 0)
				list.Insert(insertBeforeIndex.Value, (TElement)EditorHelpers.CreateNewInstanceOf(elementType));
			else
				list.Insert(insertBeforeIndex.Value, default!);
		}
		else if (moveElement != null)
		{
			// Swapping adjacent items performs the Move Up or Move Down chosen in the menu.
			var fromIndex = moveElement.Value.fromIndex;
			var toIndex = moveElement.Value.toIndex;
			var fromValue = list[fromIndex];
			list[fromIndex] = list[toIndex];
			list[toIndex] = fromValue;
		}

		return list;
	}
}
