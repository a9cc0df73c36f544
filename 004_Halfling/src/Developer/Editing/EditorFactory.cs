using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Halfling.Gui;
using Halfling.Gui.Quick;

namespace Halfling.Developer.Editing;

/// <summary>
/// Draws the editor of any value: the value's own (<see cref="IEditable"/>), else the first
/// default editor (<see cref="DefaultEditorAttribute"/>) that accepts its type, else a built-in
/// one for numbers, booleans and enums, else the editors of its members (fields and properties
/// marked <see cref="EditableAttribute"/>, or all public ones of a non-explicit
/// <see cref="ReflectiveEditingAttribute"/> type).
/// </summary>
public class EditorFactory
{
	private static readonly Lazy<IEditor[]> s_defaultEditors = new Lazy<IEditor[]>(CreateDefaultEditors);

	private readonly IEditor[] _editors;

	public EditorFactory()
	{
		_editors = s_defaultEditors.Value;
	}

	/// <summary>
	/// How the editor of a value is best laid out.
	/// </summary>
	public EditorFormFactor GetEditorFormFactor(Type type, MemberInfo? member, object? value, string curPath, EditorFlags flags)
	{
		if (type == null) throw new ArgumentNullException(nameof(type));

		if (value is IEditable editable)
			return editable.GetEditorFormFactor(this, member!, curPath, flags);
		if (value == null)
			return EditorFormFactor.Inline;
		var editor = FindEditor(type, member);
		if (editor != null)
			return editor.GetEditorFormFactor(this, type, member!, value, curPath, flags);
		if (IsBuiltIn(type))
			return EditorFormFactor.Inline;
		return EditorFormFactor.ExpandableBelowOrPopout;
	}

	/// <summary>
	/// Draws the editor of a value of type <paramref name="type"/>; returns the edited value.
	/// Without <paramref name="useCustomEditors"/> the value's own editor (<see cref="IEditable"/>)
	/// and the default editors are passed over; with <paramref name="makeForm"/> the editors of
	/// its members are drawn. An <see cref="IEditable"/> uses either to draw the rest of itself.
	/// </summary>
	public object? OnEditorGui(QuickGui gui, Type type, MemberInfo? member, object? value, string curPath, EditorFlags flags,
		bool useCustomEditors = true, bool makeForm = false)
	{
		if (gui == null) throw new ArgumentNullException(nameof(gui));
		if (type == null) throw new ArgumentNullException(nameof(type));

		if (value == null)
			return OnNullEditorGui(gui, type, curPath, flags);
		if (makeForm)
			return OnMembersEditorGui(gui, value, curPath, flags);
		if (useCustomEditors && value is IEditable editable)
			return editable.OnEditorGui(gui, this, member!, curPath, flags);

		var valueType = (flags & EditorFlags.Polymorphic) != 0 ? value.GetType() : type;
		var editor = useCustomEditors ? FindEditor(valueType, member) : null;
		if (editor != null)
			return editor.OnEditorGui(gui, this, valueType, member!, value, curPath, flags);
		if (IsBuiltIn(valueType))
			return OnBuiltInEditorGui(gui, valueType, member, value, flags);
		return OnMembersEditorGui(gui, value, curPath, flags);
	}

	/// <summary>
	/// Draws the editor of <paramref name="value"/> under <paramref name="customPath"/> (which
	/// keys the editor's remembered state); with <paramref name="labeled"/> under a label (the
	/// member's or type's name), laid out by its form factor, otherwise alone, expanded.
	/// </summary>
	public T OnEditorGui<T>(QuickGui gui, MemberInfo? member = null, T value = default!, string? customPath = null,
		EditorFlags flags = EditorFlags.Default, bool labeled = true, bool expandable = true)
	{
		var type = value?.GetType() ?? typeof(T);
		var path = customPath ?? member?.Name ?? type.Name;
		if (!labeled)
			return (T)OnEditorGui(gui, type, member, value, path, flags)!;

		var formFactor = GetEditorFormFactor(type, member, value, path, flags);
		if (!expandable && (formFactor == EditorFormFactor.ExpandableBelowOrPopout || formFactor == EditorFormFactor.Window))
			formFactor = EditorFormFactor.Below;
		var label = GetLabel(member) ?? type.Name;
		return (T)EditorHelpers.WrapWithLabeledFormFactor(gui, this, label, value, path, formFactor,
			() => OnEditorGui(gui, type, member, value, path, flags))!;
	}

	private IEditor? FindEditor(Type type, MemberInfo? member)
	{
		foreach (var editor in _editors)
		{
			if (editor.CanEdit(this, type, member!))
				return editor;
		}
		return null;
	}

	/// <summary>
	/// A null value: shown as such, with a button that creates a value unless read-only.
	/// </summary>
	private object? OnNullEditorGui(QuickGui gui, Type type, string curPath, EditorFlags flags)
	{
		using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.DisableAutoHeight, QuickWidgetModifiers.Height(28)))
		{
			gui.Label("null", QuickWidgetModifiers.AutoWidth);
			if ((flags & EditorFlags.ReadOnly) != 0 || type.IsAbstract || type.IsInterface)
				return null;
			if (gui.Button("Create", QuickWidgetModifiers.AutoWidth))
				return EditorHelpers.CreateNewInstanceOf(type);
		}
		return null;
	}

	private static bool IsBuiltIn(Type type)
	{
		return type.IsPrimitive || type.IsEnum || type == typeof(decimal);
	}

	/// <summary>
	/// Numbers as text (with a slider when the member is Ranged with HasSlider), booleans as a
	/// check box, enums as a drop list (flags enums as text).
	/// </summary>
	private static object OnBuiltInEditorGui(QuickGui gui, Type type, MemberInfo? member, object value, EditorFlags flags)
	{
		var readOnly = EditorHelpers.ReadOnly(flags);
		if (type == typeof(bool))
			return gui.ToggleButton(ToggleButton.Style.CheckBox, "", (bool)value, readOnly);

		if (type.IsEnum && !type.IsDefined(typeof(FlagsAttribute), false))
		{
			var names = new List<string>(Enum.GetNames(type));
			var index = names.IndexOf(Enum.GetName(type, value) ?? "");
			gui.DropList(names, ref index, readOnly);
			return index >= 0 ? Enum.Parse(type, names[index]) : value;
		}

		var ranged = EditorHelpers.GetAttribute<RangedAttribute>(member);
		if (ranged != null && ranged.HasSlider && !type.IsEnum && ranged.Max > ranged.Min)
		{
			var current = Convert.ToDouble(value, CultureInfo.InvariantCulture);
			var t = (float)((current - ranged.Min) / (ranged.Max - ranged.Min));
			var newT = gui.HorizontalSlider(t, readOnly);
			if (!newT.Equals(t))
			{
				var newValue = ranged.Min + newT * (ranged.Max - ranged.Min);
				if (ranged.SliderInterval > 0)
					newValue = ranged.Min + Math.Round((newValue - ranged.Min) / ranged.SliderInterval) * ranged.SliderInterval;
				value = Convert.ChangeType(Math.Clamp(newValue, ranged.Min, ranged.Max), type, CultureInfo.InvariantCulture);
			}
		}

		var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
		var newText = gui.TextEditField(TextEditField.Style.SingleLine, text, readOnly);
		if (newText == text)
			return value;
		try
		{
			object parsed = type.IsEnum
				? Enum.Parse(type, newText, ignoreCase: true)
				: Convert.ChangeType(newText, type, CultureInfo.InvariantCulture);
			if (ranged != null && !type.IsEnum)
				parsed = Convert.ChangeType(Math.Clamp(Convert.ToDouble(parsed, CultureInfo.InvariantCulture), ranged.Min, ranged.Max), type, CultureInfo.InvariantCulture);
			return parsed;
		}
		catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
		{
			// Text that does not parse leaves the value as it was.
			return value;
		}
	}

	/// <summary>
	/// The editors of the value's members, each under its label; the edited members are written
	/// back (a boxed copy for value types, which is returned).
	/// </summary>
	private object OnMembersEditorGui(QuickGui gui, object value, string curPath, EditorFlags flags)
	{
		foreach (var member in GetEditableMembers(value.GetType()))
		{
			var (memberType, memberValue, canWrite) = member switch
			{
				FieldInfo field => (field.FieldType, field.GetValue(value), !field.IsInitOnly && !field.IsLiteral),
				PropertyInfo property => (property.PropertyType, property.GetValue(value), property.CanWrite),
				_ => throw new InvalidOperationException(),
			};

			var editable = EditorHelpers.GetAttribute<EditableAttribute>(member) ?? EditableAttribute.Default;
			var memberFlags = EditorFlags.None;
			if ((flags & EditorFlags.ReadOnly) != 0 || (!canWrite && memberType.IsValueType)) memberFlags |= EditorFlags.ReadOnly;
			if (editable.Nullable) memberFlags |= EditorFlags.Nullable;
			if (editable.ElementsPolymorphic) memberFlags |= EditorFlags.ElementsPolymorphic;

			var memberPath = curPath + "." + member.Name;
			var formFactor = GetEditorFormFactor(memberType, member, memberValue, memberPath, memberFlags);
			var newValue = EditorHelpers.WrapWithLabeledFormFactor(gui, this, editable.Name ?? member.Name, memberValue, memberPath, formFactor,
				() => OnEditorGui(gui, memberType, member, memberValue, memberPath, memberFlags));

			if (canWrite && (memberFlags & EditorFlags.ReadOnly) == 0 && !Equals(newValue, memberValue))
			{
				if (member is FieldInfo field)
					field.SetValue(value, newValue);
				else
					((PropertyInfo)member).SetValue(value, newValue);
			}
		}
		return value;
	}

	private static IEnumerable<MemberInfo> GetEditableMembers(Type type)
	{
		var reflective = type.GetCustomAttribute<ReflectiveEditingAttribute>(true);
		var all = reflective != null && !reflective.Explicit;
		const BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		foreach (var field in type.GetFields(bindingFlags))
		{
			if (field.IsDefined(typeof(EditableAttribute), true) || (all && field.IsPublic))
				yield return field;
		}
		foreach (var property in type.GetProperties(bindingFlags))
		{
			if (property.GetIndexParameters().Length == 0 && property.CanRead &&
			    (property.IsDefined(typeof(EditableAttribute), true) || (all && property.GetMethod!.IsPublic && property.CanWrite)))
				yield return property;
		}
	}

	private static string? GetLabel(MemberInfo? member)
	{
		return member == null ? null : EditorHelpers.GetAttribute<EditableAttribute>(member)?.Name ?? member.Name;
	}

	/// <summary>
	/// One instance of each default editor; editors of one exact type (<see cref="EditorBase{T}"/>)
	/// come before general ones, so they win over e.g. the array editor.
	/// </summary>
	private static IEditor[] CreateDefaultEditors()
	{
		var editors = new List<IEditor>();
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
				if (type.IsDefined(typeof(DefaultEditorAttribute), false) && typeof(IEditor).IsAssignableFrom(type) && !type.IsAbstract)
					editors.Add((IEditor)Activator.CreateInstance(type, nonPublic: true)!);
			}
		}
		return editors.OrderBy(e => IsExactTypeEditor(e.GetType()) ? 0 : 1).ToArray();
	}

	private static bool IsExactTypeEditor(Type editorType)
	{
		for (var t = editorType; t != null; t = t.BaseType)
		{
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(EditorBase<>))
				return true;
		}
		return false;
	}
}
