using System;
using System.Collections.Generic;
using Halfling.Gui.Quick.WidgetTypes;

namespace Halfling.Gui.Quick
{
	/// <summary>
	/// Drop-down lists of text choices.
	/// </summary>
	public static class DropListWidgetExtensions
	{
		/// <summary>
		/// A drop-down list of <paramref name="items"/>; <paramref name="index"/> is the selected
		/// item (-1 for none) and takes the user's choice.
		/// </summary>
		public static void DropList(this IQuickGui gui, IReadOnlyList<string> items, ref int index, params IQuickWidgetModifier<DropList>[] modifiers)
		{
			switch (gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					DropList list = gui.DeclareWidget(DropListType.Instance, modifiers);
					SetItems(list, items);
					var children = list.ListBox.Children;
					SelectableButton? wanted = index >= 0 && index < children.Count ? children[index] : null;
					if (list.SelectedWidget != wanted)
					{
						list.SelectedWidget = wanted!;
					}
					break;
				case QuickGuiPhase.Output:
					if (gui.TryRetrieveWidget(DropListType.Instance, out DropList? l, modifiers))
					{
						var selected = l.SelectedWidget;
						int newIndex = selected == null ? -1 : l.ListBox.Children.IndexOf(selected);
						if (newIndex != index)
						{
							index = newIndex;
							gui.InvalidateFutureRetrievals();
						}
					}
					break;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		/// <summary>
		/// A drop-down list of <paramref name="items"/>; returns the selected index, which the caller
		/// must store to keep a change.
		/// </summary>
		public static int DropList(this IQuickGui gui, IReadOnlyList<string> items, int index, params IQuickWidgetModifier<DropList>[] modifiers)
		{
			DropList(gui, items, ref index, modifiers);
			return index;
		}

		/// <summary>
		/// A drop-down list of the values of <typeparamref name="TEnum"/>, named by
		/// <paramref name="getName"/> (by the values' names when null).
		/// </summary>
		public static void EnumDropList<TEnum>(this IQuickGui gui, ref TEnum value, Func<TEnum, string>? getName = null, params IQuickWidgetModifier<DropList>[] modifiers)
			where TEnum : struct, Enum
		{
			TEnum[] values = Enum.GetValues<TEnum>();
			var names = new string[values.Length];
			for (int i = 0; i < values.Length; i++)
			{
				names[i] = getName != null ? getName(values[i]) : values[i].ToString();
			}
			int index = Array.IndexOf(values, value);
			DropList(gui, names, ref index, modifiers);
			if (index >= 0 && !values[index].Equals(value))
			{
				value = values[index];
			}
		}

		/// <summary>
		/// A drop-down list of the values of <typeparamref name="TEnum"/>; returns the selected value,
		/// which the caller must store to keep a change.
		/// </summary>
		public static TEnum EnumDropList<TEnum>(this IQuickGui gui, TEnum value, Func<TEnum, string>? getName = null, params IQuickWidgetModifier<DropList>[] modifiers)
			where TEnum : struct, Enum
		{
			EnumDropList(gui, ref value, getName, modifiers);
			return value;
		}

		/// <summary>
		/// Makes the list's items read <paramref name="items"/>, in order, keeping the items that
		/// already do.
		/// </summary>
		private static void SetItems(DropList list, IReadOnlyList<string> items)
		{
			var children = list.ListBox.Children;
			bool same = children.Count == items.Count;
			for (int i = 0; same && i < items.Count; i++)
			{
				same = children[i].Text == (items[i] ?? "");
			}
			if (same)
			{
				return;
			}
			list.SelectedWidget = null!;
			children.Clear();
			foreach (var item in items)
			{
				var button = new SelectableButton();
				button.Text = item ?? "";
				list.AddChild(button);
			}
		}
	}
}
