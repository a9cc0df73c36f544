/*
 * Widget base that turns mouse-down state from the base widget into drag callbacks. A press while
 * down records the start point and calls OnStartDragging, later frames call OnDragging with that
 * start, and release calls OnEndDragging and clears it. The stored start also drives
 * DrawDragUnderlay for as long as a drag is open.
 */
using Garvetix.Input;
using Garvetix.Simulation;
using Halfling.Geometry;

namespace Garvetix.Modes.Creative.SelectionStates.SelectObjects
{
	abstract class DraggableSOSWidget<TObj> : SOSWidget<TObj>
		where TObj : ISelectableSimObject
	{
		private Vector2? _startWorldMouseLoc;

		protected DraggableSOSWidget(SelectObjectsState state, SOSWidgetRules rules, TObj obj) : base(state, rules, obj)
		{
		}

		public override bool Input(float pixelToWorldScale, Vector2 worldMouseLoc, bool alreadyReacted)
		{
			bool ret = base.Input(pixelToWorldScale, worldMouseLoc, alreadyReacted);

			if (_isMouseDown)
			{
				if (Inputs.General.UIClick.WasPressed)
				{
					// The start point is set only on the press frame, so a button held down before
					// the cursor reached the widget starts no drag.
					_startWorldMouseLoc = worldMouseLoc;
					OnStartDragging(worldMouseLoc);
				}
				else if (_startWorldMouseLoc != null)
				{
					OnDragging(_startWorldMouseLoc.Value, worldMouseLoc);
				}
			}
			else if (_startWorldMouseLoc != null)
			{
				// If the widget stops reporting mouse-down while the button is still held, the
				// drag stays open and ends only on release.
				if (!Inputs.General.UIClick)
				{
					OnEndDragging(_startWorldMouseLoc.Value, worldMouseLoc);
					_startWorldMouseLoc = null;
				}
			}

			return ret;
		}

		public override void DrawUnderlays(float pixelToWorldScale, Vector2 worldMouseLoc)
		{
			base.DrawUnderlays(pixelToWorldScale, worldMouseLoc);

			if (_startWorldMouseLoc != null)
			{
				DrawDragUnderlay(pixelToWorldScale, _startWorldMouseLoc.Value, worldMouseLoc);
			}
		}

		protected virtual void OnStartDragging(Vector2 worldMouseLoc)
		{
		}

		protected virtual void OnDragging(Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc)
		{
		}

		protected virtual void OnEndDragging(Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc)
		{
		}

		protected virtual void DrawDragUnderlay(float pixelToWorldScale, Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc)
		{
		}
	}
}
