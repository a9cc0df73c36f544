using System;
using System.Globalization;
using Halfling.Gui.Quick.WidgetTypes;

namespace Halfling.Gui.Quick
{
	/// <summary>
	/// Single-line text fields that edit numbers. The field shows the caller's value while it is not
	/// focused; typed text reaches the caller once focus is lost, if it parses as a number of the
	/// field's type (otherwise the field goes back to the caller's value).
	/// </summary>
	public static class NumberWidgetExtensions
	{
		public static void SingleEditField(this IQuickGui gui, ref float value, params IQuickWidgetModifier<TextEditField>[] modifiers)
		{
			NumberEditField(gui, ref value, modifiers);
		}

		public static float SingleEditField(this IQuickGui gui, float value, params IQuickWidgetModifier<TextEditField>[] modifiers)
		{
			NumberEditField(gui, ref value, modifiers);
			return value;
		}

		public static void DoubleEditField(this IQuickGui gui, ref double value, params IQuickWidgetModifier<TextEditField>[] modifiers)
		{
			NumberEditField(gui, ref value, modifiers);
		}

		public static double DoubleEditField(this IQuickGui gui, double value, params IQuickWidgetModifier<TextEditField>[] modifiers)
		{
			NumberEditField(gui, ref value, modifiers);
			return value;
		}

		public static void Int32EditField(this IQuickGui gui, ref int value, params IQuickWidgetModifier<TextEditField>[] modifiers)
		{
			NumberEditField(gui, ref value, modifiers);
		}

		public static int Int32EditField(this IQuickGui gui, int value, params IQuickWidgetModifier<TextEditField>[] modifiers)
		{
			NumberEditField(gui, ref value, modifiers);
			return value;
		}

		public static void UInt32EditField(this IQuickGui gui, ref uint value, params IQuickWidgetModifier<TextEditField>[] modifiers)
		{
			NumberEditField(gui, ref value, modifiers);
		}

		public static uint UInt32EditField(this IQuickGui gui, uint value, params IQuickWidgetModifier<TextEditField>[] modifiers)
		{
			NumberEditField(gui, ref value, modifiers);
			return value;
		}

		public static void UInt64EditField(this IQuickGui gui, ref ulong value, params IQuickWidgetModifier<TextEditField>[] modifiers)
		{
			NumberEditField(gui, ref value, modifiers);
		}

		public static ulong UInt64EditField(this IQuickGui gui, ulong value, params IQuickWidgetModifier<TextEditField>[] modifiers)
		{
			NumberEditField(gui, ref value, modifiers);
			return value;
		}

		public static void ByteEditField(this IQuickGui gui, ref byte value, params IQuickWidgetModifier<TextEditField>[] modifiers)
		{
			NumberEditField(gui, ref value, modifiers);
		}

		public static byte ByteEditField(this IQuickGui gui, byte value, params IQuickWidgetModifier<TextEditField>[] modifiers)
		{
			NumberEditField(gui, ref value, modifiers);
			return value;
		}

		private static void NumberEditField<T>(IQuickGui gui, ref T value, IQuickWidgetModifier<TextEditField>[] modifiers)
			where T : struct, IFormattable, IParsable<T>, IEquatable<T>
		{
			var type = TextEditFieldType.GetTypeInstanceForStyle(TextEditField.Style.SingleLine);
			string text = value.ToString(null, CultureInfo.InvariantCulture);
			switch (gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					TextEditField field = gui.DeclareWidget(type, modifiers);
					// What the user is typing is not replaced while the field has focus.
					if (!field.FocusController.IsFocused)
					{
						field.Text = text;
					}
					break;
				case QuickGuiPhase.Output:
					if (gui.TryRetrieveWidget(type, out TextEditField? f, modifiers) &&
						!f.FocusController.IsFocused && f.Text != text)
					{
						// Text that is not a number (or out of range) leaves the value alone; the
						// next declaration puts the value's text back.
						if (T.TryParse(f.Text.Trim(), CultureInfo.InvariantCulture, out T parsed) && !parsed.Equals(value))
						{
							value = parsed;
							gui.InvalidateFutureRetrievals();
						}
					}
					break;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}
	}
}
