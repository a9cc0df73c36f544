/*
 * Extension methods on IQuickGui that let a single call both describe a widget and read back what
 * the user did with it, with the behaviour chosen by gui.Phase. In the Declaration phase each
 * method declares a widget of a fixed widget type with the caller's modifiers and writes the
 * caller's current value, text or sprite into it. In the Output phase it retrieves the matching
 * widget and, for interactive widgets, copies a click or a changed value back through a ref
 * parameter or the return value. Results reach the caller only in Output: Declaration leaves every
 * ref value untouched and makes the bool methods return false. Whenever Output reports a click or
 * a changed value, InvalidateFutureRetrievals is called on the gui, and any other phase value
 * throws NotSupportedException.
 */
using System;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.Gui.Quick.WidgetTypes;
using Halfling.Input;
using Halfling.Graphics;

namespace Halfling.Gui.Quick
{
	public static class BasicWidgetExtensions
	{
		/// <summary>
		/// Declares a square gap, because size goes to both Width and Height, so EmptySpace(gui,
		/// 8f) gives an 8 by 8 widget; nothing is reported back in Output.
		/// </summary>
		public static void EmptySpace(this IQuickGui gui, float size, params IQuickWidgetModifier<Widget>[] modifiers)
		{
			switch(gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					Widget spaceWidget = gui.DeclareWidget(EmptyWidgetType.Instance, modifiers);
					spaceWidget.Width = size;
					spaceWidget.Height = size;
					break;
				case QuickGuiPhase.Output:
					gui.TryRetrieveWidget(EmptyWidgetType.Instance, out Widget _, modifiers);
					break;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		/// <summary>
		/// Dividers carry no data of their own, so Declaration only passes the modifiers and Output
		/// only retrieves the widget.
		/// </summary>
		public static void HorizontalDivider(this IQuickGui gui, params IQuickWidgetModifier<StaticWidget>[] modifiers)
		{
			switch(gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					gui.DeclareWidget(HorizontalDividerType.Instance, modifiers);
					break;
				case QuickGuiPhase.Output:
					gui.TryRetrieveWidget(HorizontalDividerType.Instance, out StaticWidget _, modifiers);
					break;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		/// <summary>
		/// Follows the same pattern as HorizontalDivider but uses the vertical divider type.
		/// </summary>
		public static void VerticalDivider(this IQuickGui gui, params IQuickWidgetModifier<StaticWidget>[] modifiers)
		{
			switch(gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					gui.DeclareWidget(VerticalDividerType.Instance, modifiers);
					break;
				case QuickGuiPhase.Output:
					gui.TryRetrieveWidget(VerticalDividerType.Instance, out StaticWidget _, modifiers);
					break;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		public static void Label(this IQuickGui gui, string text, params IQuickWidgetModifier<Label>[] modifiers)
		{
			switch(gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					Label labelWidget = gui.DeclareWidget(LabelType.Instance, modifiers);
					// A null text becomes an empty string, so this never sets the label's Text to
					// null.
					labelWidget.Text = text ?? "";
					break;
				case QuickGuiPhase.Output:
					gui.TryRetrieveWidget(LabelType.Instance, out Label _, modifiers);
					break;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		public static void Image(this IQuickGui gui, ISprite sprite, params IQuickWidgetModifier<Image>[] modifiers)
		{
			switch(gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					Image imageWidget = gui.DeclareWidget(ImageType.Instance, modifiers);
					// The sprite's data is copied into the widget's existing Sprite through
					// CopySpriteFrom; the widget's Sprite object itself is not replaced.
					imageWidget.Sprite.CopySpriteFrom(sprite);
					break;
				case QuickGuiPhase.Output:
					gui.TryRetrieveWidget(ImageType.Instance, out Image _, modifiers);
					break;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		/// <summary>
		/// Returns true at most once per recorded click: after a click is reported, the Output step
		/// clears WasClicked. If the widget has flagged a click, the first Output call returns true
		/// and later Output calls return false until the flag is set again. A widget that cannot be
		/// retrieved also yields false.
		/// </summary>
		public static bool Button(this IQuickGui gui, string text, params IQuickWidgetModifier<Button>[] modifiers)
		{
			switch(gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					Button button = gui.DeclareWidget(ButtonType.Instance, modifiers);
					button.Text = text ?? "";
					return false;
				case QuickGuiPhase.Output:
					if(gui.TryRetrieveWidget(ButtonType.Instance, out Button? b, modifiers))
					{
						if(b.WasClicked)
						{
							// The click counts as a state change, so future retrievals are
							// invalidated. The flag is then cleared so that the same click is not
							// reported twice.
							gui.InvalidateFutureRetrievals();
							b.WasClicked = false;
							return true;
						}
						else
						{
							return false;
						}
					}
					return false;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		/// <summary>
		/// Handles clicks the same way as Button, and also copies the given sprite's data into the
		/// widget's ImageSprite during Declaration.
		/// </summary>
		public static bool ImageButton(this IQuickGui gui, string text, ISprite sprite, params IQuickWidgetModifier<ImageButton>[] modifiers)
		{
			switch(gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					ImageButton button = gui.DeclareWidget(ImageButtonType.Instance, modifiers);
					button.Text = text ?? "";
					button.ImageSprite.CopySpriteFrom(sprite);
					return false;
				case QuickGuiPhase.Output:
					if(gui.TryRetrieveWidget(ImageButtonType.Instance, out ImageButton? b, modifiers))
					{
						if(b.WasClicked)
						{
							gui.InvalidateFutureRetrievals();
							b.WasClicked = false;
							return true;
						}
						else
						{
							return false;
						}
					}
					return false;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		/// <summary>
		/// Binds a bool in both directions: Declaration writes selected into the widget, and Output
		/// copies the widget's IsSelected back only when it differs. Example: the caller passes
		/// false and the user toggles the widget on; in Output IsSelected is true, so selected
		/// becomes true and retrievals are invalidated. A later Output call with true finds no
		/// difference and changes nothing.
		/// </summary>
		public static void ToggleButton(this IQuickGui gui, ToggleButton.Style style, string text, ref bool selected, params IQuickWidgetModifier<ToggleButton>[] modifiers)
		{
			switch(gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					ToggleButton toggle = gui.DeclareWidget(ToggleButtonType.GetTypeInstanceForStyle(style), modifiers);
					toggle.Text = text ?? "";
					toggle.IsSelected = selected;
					break;
				case QuickGuiPhase.Output:
					if(gui.TryRetrieveWidget(ToggleButtonType.GetTypeInstanceForStyle(style), out ToggleButton? t, modifiers) &&
					   t.IsSelected != selected)
					{ selected = t.IsSelected; gui.InvalidateFutureRetrievals(); }
					break;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		/// <summary>
		/// The ref overload updates only this method's copy of selected, so callers must store the
		/// returned value to see a toggle.
		/// </summary>
		public static bool ToggleButton(this IQuickGui gui, ToggleButton.Style style, string text, bool selected, params IQuickWidgetModifier<ToggleButton>[] modifiers)
		{
			ToggleButton(gui, style, text, ref selected, modifiers);
			return selected;
		}

		/// <summary>
		/// Text is pushed into the field only while it is unfocused, so Declaration does not
		/// overwrite what the user is typing. Edits are copied back into text only after the field
		/// has lost focus.
		/// </summary>
		public static void TextEditField(this IQuickGui gui, TextEditField.Style style, ref string text, params IQuickWidgetModifier<TextEditField>[] modifiers)
		{
			switch(gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					TextEditField textEdit = gui.DeclareWidget(TextEditFieldType.GetTypeInstanceForStyle(style), modifiers);
					if(!textEdit.FocusController.IsFocused)
					{
						// A null text becomes an empty string before it is written into the field.
						textEdit.Text = text ?? "";
					}
					break;
				case QuickGuiPhase.Output:
					if(gui.TryRetrieveWidget(TextEditFieldType.GetTypeInstanceForStyle(style), out TextEditField? t, modifiers))
					{
						if(t.FocusController.IsFocused)
						{
							// For the two single-line styles, pressing the hotkey for Key.ViEnter
							// relinquishes focus. If IsFocused then reads false, the check below
							// copies the edited text out in this same call. Multi-line fields copy
							// out only after losing focus some other way.
							if(style == Halfling.Gui.TextEditField.Style.SingleLine || style == Halfling.Gui.TextEditField.Style.SingleLinePassword)
							{
								if(App.Keyboard.HotkeyPressed(Key.ViEnter, true))
								{ t.FocusController.RelinquishFocus(); }
							}
						}
						// Example: the field holds "abc" and is no longer focused, while text is
						// "ab"; text becomes "abc" and retrievals are invalidated. On the next
						// Output call with "abc", nothing happens.
						if(!t.FocusController.IsFocused && t.Text != text)
						{
							text = t.Text;
							gui.InvalidateFutureRetrievals();
						}
					}
					break;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		/// <summary>
		/// Returns the possibly updated copy; while the field is focused this is the same text that
		/// was passed in.
		/// </summary>
		public static string TextEditField(this IQuickGui gui, TextEditField.Style style, string text, params IQuickWidgetModifier<TextEditField>[] modifiers)
		{
			TextEditField(gui, style, ref text, modifiers);
			return text;
		}

		/// <summary>
		/// This binding only goes one way: value is written during Declaration, and Output reads
		/// nothing back.
		/// </summary>
		public static void ProgressBar(this IQuickGui gui, float value, params IQuickWidgetModifier<ProgressBar>[] modifiers)
		{
			switch(gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					ProgressBar progressBar = gui.DeclareWidget(ProgressBarType.Instance, modifiers);
					progressBar.Value = value;
					break;
				case QuickGuiPhase.Output:
					gui.TryRetrieveWidget(ProgressBarType.Instance, out ProgressBar _, modifiers);
					break;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		/// <summary>
		/// Binds a float in both directions, like ToggleButton binds a bool. float.Equals is used
		/// for the comparison, and unlike != it treats NaN as equal to NaN. So a NaN held by both
		/// the widget and the caller does not count as a change on every Output call.
		/// </summary>
		public static void HorizontalScrollBar(this IQuickGui gui, ref float value, params IQuickWidgetModifier<ScrollBar>[] modifiers)
		{
			switch(gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					ScrollBar progressBar = gui.DeclareWidget(HorizontalScrollBarType.Instance, modifiers);
					progressBar.Value = value;
					break;
				case QuickGuiPhase.Output:
					if(gui.TryRetrieveWidget(HorizontalScrollBarType.Instance, out ScrollBar? s, modifiers) &&
					   !s.Value.Equals(value))
					{ value = s.Value; gui.InvalidateFutureRetrievals(); }
					break;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		/// <summary>
		/// Wraps the ref overload, so the caller must keep the returned value to see a change.
		/// </summary>
		public static float HorizontalScrollBar(this IQuickGui gui, float value, params IQuickWidgetModifier<ScrollBar>[] modifiers)
		{
			HorizontalScrollBar(gui, ref value, modifiers);
			return value;
		}

		/// <summary>
		/// Uses the same binding as HorizontalScrollBar, but declares the slider type while still
		/// working with a ScrollBar widget.
		/// </summary>
		public static void HorizontalSlider(this IQuickGui gui, ref float value, params IQuickWidgetModifier<ScrollBar>[] modifiers)
		{
			switch(gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					ScrollBar progressBar = gui.DeclareWidget(HorizontalSliderType.Instance, modifiers);
					progressBar.Value = value;
					break;
				case QuickGuiPhase.Output:
					if(gui.TryRetrieveWidget(HorizontalSliderType.Instance, out ScrollBar? s, modifiers) &&
					   !s.Value.Equals(value))
					{ value = s.Value; gui.InvalidateFutureRetrievals(); }
					break;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		public static float HorizontalSlider(this IQuickGui gui, float value, params IQuickWidgetModifier<ScrollBar>[] modifiers)
		{
			HorizontalSlider(gui, ref value, modifiers);
			return value;
		}

		/// <summary>
		/// Uses the same binding as HorizontalScrollBar, with the vertical scroll bar type.
		/// </summary>
		public static void VerticalScrollBar(this IQuickGui gui, ref float value, params IQuickWidgetModifier<ScrollBar>[] modifiers)
		{
			switch(gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					ScrollBar progressBar = gui.DeclareWidget(VerticalScrollBarType.Instance, modifiers);
					progressBar.Value = value;
					break;
				case QuickGuiPhase.Output:
					if(gui.TryRetrieveWidget(VerticalScrollBarType.Instance, out ScrollBar? s, modifiers) &&
					   !s.Value.Equals(value))
					{ value = s.Value; gui.InvalidateFutureRetrievals(); }
					break;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		public static float VerticalScrollBar(this IQuickGui gui, float value, params IQuickWidgetModifier<ScrollBar>[] modifiers)
		{
			VerticalScrollBar(gui, ref value, modifiers);
			return value;
		}
	}
}
