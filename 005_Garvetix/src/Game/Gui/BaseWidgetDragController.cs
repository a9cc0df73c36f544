using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Windows;
using System;

namespace Garvetix.Game.Gui {
	/// <summary>
	/// A drag on its widget: pressing the interaction button over the widget starts it, and it
	/// goes on while the button is held. Subclasses get the cursor location where the drag
	/// started and the cursor's whole movement since then, in UI units.
	/// </summary>
	class BaseWidgetDragController : WidgetComponent
	{
		bool _dragging;
		Vector2 _cursorStartLoc;

		/// <summary>
		/// The cursor meant to be shown while the drag goes on, or null for the usual one.
		/// </summary>
		public Cursor DragCursor { get; set; }

		public bool IsDragging => _dragging;

		protected virtual void OnDragStarted(Vector2 cursorStartLoc)
		{
		}

		/// <summary>
		/// Called every input frame of the drag. Returning false ends the drag at once.
		/// </summary>
		protected virtual bool OnDragContinued(Vector2 cursorStartLoc, Vector2 totalCursorDelta)
		{
			return true;
		}

		protected virtual void OnDragEnded(Vector2 cursorStartLoc, Vector2 totalCursorDelta)
		{
		}

		protected override bool OnMouseEntered()
		{
			return CheckPress();
		}

		protected override bool OnMouseStayed()
		{
			return CheckPress();
		}

		bool CheckPress()
		{
			if (!_dragging && IsActive && Widget is not null && Widget.Root is not null && Widget.IsInputActive
				&& Halfling.Gui.Widget.GlobalDefaultInteractionButton.WasPressed)
			{
				_dragging = true;
				_cursorStartLoc = Widget.Root.UIMouseLocation;
				Widget.BeforeFrameInput += OnBeforeFrameInput;
				OnDragStarted(_cursorStartLoc);
				return true;
			}
			return false;
		}

		void OnBeforeFrameInput(object sender, EventArgs e)
		{
			Widget widget = Widget;
			if (widget is null || widget.Root is null || !IsActive)
			{
				StopDragging(widget, null);
				return;
			}
			Vector2 totalDelta = widget.Root.UIMouseLocation - _cursorStartLoc;
			// Releasing the button ends the drag with the cursor's last position.
			if (!Halfling.Gui.Widget.GlobalDefaultInteractionButton.IsDown)
			{
				StopDragging(widget, totalDelta);
				return;
			}
			if (!OnDragContinued(_cursorStartLoc, totalDelta))
			{
				StopDragging(widget, totalDelta);
			}
		}

		/// <summary>
		/// Ends a drag in progress; <paramref name="totalDelta"/> is null when the widget went away
		/// and the drag is dropped without an end call.
		/// </summary>
		void StopDragging(Widget widget, Vector2? totalDelta)
		{
			if (!_dragging)
			{
				return;
			}
			_dragging = false;
			if (widget is not null)
			{
				widget.BeforeFrameInput -= OnBeforeFrameInput;
			}
			if (totalDelta.HasValue)
			{
				OnDragEnded(_cursorStartLoc, totalDelta.Value);
			}
		}

		protected override void OnComponentDetached(Widget widget)
		{
			StopDragging(widget, null);
		}
	}
}
