/*
 * A scroll box that gains a title bar with a label and a close button. It adds components for
 * dragging by the title label, resizing and raising. The constructor builds these parts first and
 * only then copies settings, so the copy finds every part in place. A click on the close button
 * deactivates the window when AutoClose is set. The title text and the drag and resize bounds are
 * passed through to the parts.
 */
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Windows;
using System;
using Halfling.Serialization;
using Halfling.Gui.Components.Text;
using Halfling.Graphics;

namespace Halfling.Gui
{
	[ReflectiveSerialization(Explicit = true)]
	public partial class WindowBox<TChild> : ScrollBox<TChild> where TChild : Widget
	{
		[Serialize(Optional = true)]
		public string TitleText
		{
			get { return TitleLabel.Text; }
			set { TitleLabel.Text = value; }
		}

		[Serialize(Optional = true)]
		public ITextProvider TitleTextProvider
		{
			get { return TitleLabel.TextProvider; }
			set { TitleLabel.TextProvider = value; }
		}

		/// <summary>
		/// This property is write-only; one assignment gives the same bounds to both the drag
		/// controller and the resize controller.
		/// </summary>
		public IRectProvider BoundsProvider
		{
			set 
			{
				DragController.BoundsProvider = value;
				ResizeController.BoundsProvider = value;
			}
		}

		public WindowBox(WindowBox<TChild> copySettingsFrom)
		: base(null)
		{
			TitleBox = new LayoutBox(null);
			// Inserted at index 0, the title box comes ahead of any docked children already in the
			// list.
			DockedChildren.Insert(0, TitleBox);

			TitleLabel = new Label(null);
			TitleBox.AddChild(TitleLabel);

			CloseButton = new ImageButton(null, null);
			CloseButton.Clicked += OnCloseClicked;
			TitleBox.DockedChildren.Add(CloseButton);

			DragController = new WidgetDragController(this);
			// The drag controller is given the window itself but is added to the title label, so
			// the label serves as the handle for dragging the window.
			TitleLabel.Components.Add(DragController);

			ResizeController = new WidgetResizeController(this, NineSlice, this);
			Components.Add(ResizeController);

			RaiseController = new WidgetRaiseController();
			Components.Add(RaiseController);

			if (copySettingsFrom != null)
			{
				CopySettingsFrom(copySettingsFrom);
			}
		}

		/// <summary>
		/// This overload is picked when a non-generic WindowBox is passed in. It builds the parts
		/// with no source, then copies from the given box if there is one.
		/// </summary>
		public WindowBox(WindowBox copySettingsFrom)
			: this((WindowBox<TChild>)null)
		{
			if (copySettingsFrom != null)
			{
				CopySettingsFrom(copySettingsFrom);
			}
		}

		public WindowBox()
			: this(WindowBox.Default)
		{ }

		/// <summary>
		/// Null throws. Otherwise the base settings copy and the copies of the title parts,
		/// controllers and AutoClose are handed together to DoCopySettingsFrom.
		/// </summary>
		public void CopySettingsFrom<T>(WindowBox<T> other)
			where T : Widget
		{
			if (other == null)
			{
				throw new ArgumentNullException(nameof(other));
			}

			DoCopySettingsFrom(base.CopySettingsFrom, other, () =>
			{
				TitleBox.CopySettingsFrom(other.TitleBox);
				TitleLabel.CopySettingsFrom(other.TitleLabel);
				CloseButton.CopySettingsFrom(other.CloseButton);
				DragController.CopySettingsFrom(other.DragController);
				ResizeController.CopySettingsFrom(other.ResizeController);
				RaiseController.CopySettingsFrom(other.RaiseController);
				AutoClose = other.AutoClose;
			});
		}

		/// <summary>
		/// When AutoClose is off, clicking the close button does nothing here; a subclass can
		/// override this to close some other way.
		/// </summary>
		protected virtual void OnCloseClicked(object sender, EventArgs args)
		{
			if (AutoClose)
			{
				SelfActive = false;
			}
		}
	}
}
