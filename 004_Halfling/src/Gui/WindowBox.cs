/*
 * Builds and holds the shared default WindowBox that other window boxes copy their settings from.
 * The default is built on first read. It starts from the ScrollBox defaults and then sets up the
 * title bar, close button, drag, resize cursors, minimum size and scroll bars.
 */
using Halfling.Geometry;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Windows;
using Halfling.Serialization;
using Halfling.Windows;
using System;

namespace Halfling.Gui
{
	[ReflectiveSerialization(Explicit = true)]
	public partial class WindowBox : WindowBox<Widget>
	{
		/// <summary>
		/// The first read builds the default, and later reads return that same instance. Assigning
		/// replaces the default, and assigning null makes the next read build it again.
		/// </summary>
		public static new WindowBox Default
		{
			get
			{
				if (p_default == null)
				{
					// Passing null builds a bare window without reading Default, which is still
					// under construction here.
					p_default = new WindowBox(null);
					// The ScrollBox defaults are copied first, so every assignment below overrides
					// a copied value.
					p_default.CopySettingsFrom(ScrollBox.Default);
					p_default.NineSlice.Borders = new Borders(6);
					p_default.TitleBox.CopySettingsFrom(LayoutBox.Default);
					p_default.TitleBox.Name = nameof(p_default.TitleBox);
					p_default.TitleBox.DockMode = DockMode.Top;
					p_default.TitleBox.Height = 32;
					// With the Center flag, the title bar draws only its center sprite, which is
					// tinted black at 0.4 alpha.
					p_default.TitleBox.NineSlice.Flags = NineSliceFlags.Center;
					p_default.TitleBox.NineSlice.CenterSprite.VertexColor = new Graphics.Color(0f, 0f, 0f, 0.4f);
					p_default.TitleLabel.CopySettingsFrom(Label.Default);
					p_default.TitleLabel.Name = nameof(p_default.TitleLabel);
					p_default.TitleLabel.AnchorRect = AnchorPresets.Fill;
					p_default.TitleLabel.Text = "Window Box Title";
					p_default.TitleLabel.TextRenderer.OversizeMode = Graphics.Text.OversizeMode.None;
					p_default.CloseButton.CopySettingsFrom(Button.Default);
					p_default.CloseButton.Name = nameof(p_default.CloseButton);
					p_default.CloseButton.DockMode = DockMode.Right;
					p_default.CloseButton.Width = 32;
					p_default.CloseButton.Text = "X";
					p_default.CloseButton.StateNormalTextRenderer.FontStyle = Graphics.Text.FontStyle.Bold;
					p_default.CloseButton.StateHighlightedTextRenderer.FontStyle = Graphics.Text.FontStyle.Bold;
					p_default.CloseButton.StatePressedTextRenderer.FontStyle = Graphics.Text.FontStyle.Bold;
					p_default.CloseButton.StateDisabledTextRenderer.FontStyle = Graphics.Text.FontStyle.Bold;
					p_default.CloseButton.StateNormalNineSlice.Flags = NineSliceFlags.Center;
					p_default.CloseButton.StateHighlightedNineSlice.Flags = NineSliceFlags.Center;
					p_default.CloseButton.StatePressedNineSlice.Flags = NineSliceFlags.Center;
					p_default.CloseButton.StateDisabledNineSlice.Flags = NineSliceFlags.Center;
					p_default.CloseButton.ImageRectController.InnerRectMode = InnerRectMode.Center;
					p_default.DragController.MoveWhenBoundsChanged = true;
					// The OS resize cursors come from App.Window when the default is first built.
					// Opposite edges share a cursor, and the corners on each diagonal share the
					// NWSE or NESW cursor.
					Cursor horizontalCursor = App.Window.Cursors.GetOSCursor(OSCursor.SizeWE);
					Cursor verticalCursor = App.Window.Cursors.GetOSCursor(OSCursor.SizeNS);
					Cursor nwseCursor = App.Window.Cursors.GetOSCursor(OSCursor.SizeNWSE);
					Cursor neswCursor = App.Window.Cursors.GetOSCursor(OSCursor.SizeNESW);
					p_default.ResizeController.ResizeLeftCursor = horizontalCursor;
					p_default.ResizeController.ResizeRightCursor = horizontalCursor;
					p_default.ResizeController.ResizeTopCursor = verticalCursor;
					p_default.ResizeController.ResizeBottomCursor = verticalCursor;
					p_default.ResizeController.ResizeTopLeftCursor = nwseCursor;
					p_default.ResizeController.ResizeBottomRightCursor = nwseCursor;
					p_default.ResizeController.ResizeTopRightCursor = neswCursor;
					p_default.ResizeController.ResizeBottomLeftCursor = neswCursor;
					// Resizing is limited to no smaller than 100 by 100.
					p_default.ResizeController.MinSize = new Vector2(100, 100);
					p_default.ScrollBarController.ShowHorizontal = ScrollBarShowMode.WhenNeeded;
					p_default.ScrollBarController.ShowVertical = ScrollBarShowMode.WhenNeeded;
					p_default.HorizontalScrollBar.SelfActive = false;
					p_default.VerticalScrollBar.SelfActive = false;
					// AutoClose makes the close button deactivate the window, as OnCloseClicked
					// shows.
					p_default.AutoClose = true;
				}
				return p_default;
			}
			set { p_default = value; }
		}

		public WindowBox(WindowBox copySettingsFrom)
			: base(copySettingsFrom)
		{ }

		/// <summary>
		/// A parameterless construction copies every setting from the shared Default, building it
		/// first if needed.
		/// </summary>
		public WindowBox()
			: this(Default)
		{ }
	}
}
