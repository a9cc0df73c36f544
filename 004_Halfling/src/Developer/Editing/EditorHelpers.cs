using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Halfling.Gui;
using Halfling.Gui.Quick;

namespace Halfling.Developer.Editing;

/// <summary>
/// Shared pieces of the editors.
/// </summary>
public static class EditorHelpers
{
	/// <summary>
	/// The tooltip of labels that have a context menu.
	/// </summary>
	public static readonly IQuickWidgetModifier<Widget> ContextMenuTooltip = QuickWidgetModifiers.ToolTip("Right-click for options.");

	private static readonly IQuickWidgetModifier<Widget> s_readOnly = QuickWidgetModifiers.InputEnabled(false);

	/// <summary>
	/// Disables input on a widget when <paramref name="flags"/> hold ReadOnly; null (no change)
	/// otherwise.
	/// </summary>
	public static IQuickWidgetModifier<Widget>? ReadOnly(EditorFlags flags)
	{
		return (flags & EditorFlags.ReadOnly) != 0 ? s_readOnly : null;
	}

	/// <summary>
	/// The member's attribute of type <typeparamref name="T"/>; null for no member or attribute.
	/// </summary>
	public static T? GetAttribute<T>(MemberInfo? member) where T : Attribute
	{
		return member == null ? null : member.GetCustomAttribute<T>(true);
	}

	/// <summary>
	/// A new value of a type: "" for strings, an empty array for arrays, otherwise through the
	/// type's parameterless constructor (which may be private).
	/// </summary>
	public static object CreateNewInstanceOf(Type type)
	{
		if (type == null) throw new ArgumentNullException(nameof(type));

		if (type == typeof(string))
			return "";
		if (type.IsArray)
			return Array.CreateInstance(type.GetElementType()!, 0);
		return Activator.CreateInstance(type, nonPublic: true)!;
	}

	/// <summary>
	/// The loaded types that derive from (or implement) <paramref name="baseType"/>, including
	/// itself, that <see cref="CreateNewInstanceOf"/> can create.
	/// </summary>
	public static IEnumerable<Type> GetInstantiatableSubclassesOf(Type baseType)
	{
		if (baseType == null) throw new ArgumentNullException(nameof(baseType));

		foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
		{
			Type[] types;
			try
			{
				types = assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				types = e.Types.Where(t => t != null).ToArray()!;
			}
			foreach (var type in types)
			{
				if (baseType.IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface && !type.ContainsGenericParameters &&
				    (type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null))
					yield return type;
			}
		}
	}

	/// <summary>
	/// Lays out <paramref name="label"/> and the editor <paramref name="onEditorGui"/> draws as the
	/// form factor says, and returns the edited value. An expandable or window form shows the
	/// editor only while expanded (by the label's toggle), returning <paramref name="value"/>
	/// unchanged otherwise.
	/// </summary>
	public static object? WrapWithLabeledFormFactor(QuickGui gui, EditorFactory ef, string label, object? value, string curPath,
		EditorFormFactor formFactor, Func<object?> onEditorGui, params IQuickWidgetModifier<Label>?[] labelModifiers)
	{
		if (gui == null) throw new ArgumentNullException(nameof(gui));
		if (onEditorGui == null) throw new ArgumentNullException(nameof(onEditorGui));

		var modifiers = labelModifiers.Where(m => m != null).ToArray();
		switch (formFactor)
		{
			case EditorFormFactor.Below:
			case EditorFormFactor.WideAndMultiLine:
			case EditorFormFactor.Block:
				gui.Label(label, modifiers!);
				return onEditorGui();

			case EditorFormFactor.ExpandableBelowOrPopout:
			case EditorFormFactor.Window:
			{
				var expanded = gui.GetVariable(curPath + ".expanded", false);
				expanded.Value = gui.ToggleButton(ToggleButton.Style.Button, label, expanded);
				return expanded ? onEditorGui() : value;
			}

			default:
			{
				// Inline forms: the label, then the editor, on one row.
				using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.DisableAutoHeight, QuickWidgetModifiers.Height(28)))
				{
					var width = formFactor == EditorFormFactor.InlineSmallLabel ? QuickWidgetModifiers.AutoWidth : QuickWidgetModifiers.Width(160);
					gui.Label(label, modifiers.Append(width).ToArray()!);
					return onEditorGui();
				}
			}
		}
	}
}
