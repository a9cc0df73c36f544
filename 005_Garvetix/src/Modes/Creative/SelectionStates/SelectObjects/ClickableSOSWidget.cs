/*
 * Widget base that turns a press and release into a click: OnClicked runs only when the button was
 * down before the base update, is up after it, and the cursor is still over the widget.
 */
using Garvetix.Simulation;
using Halfling.Geometry;

namespace Garvetix.Modes.Creative.SelectionStates.SelectObjects
{
	abstract class ClickableSOSWidget<TObj> : SOSWidget<TObj>
		where TObj : ISelectableSimObject
	{
		protected ClickableSOSWidget(SelectObjectsState state, SOSWidgetRules rules, TObj obj) : base(state, rules, obj)
		{
		}

		public override bool Input(float pixelToWorldScale, Vector2 worldMouseLoc, bool alreadyReacted)
		{
			bool wasMouseDown = _isMouseDown;
			// The mouse-down state is read before the base update, since that update rewrites it.
			bool ret = base.Input(pixelToWorldScale, worldMouseLoc, alreadyReacted);

			if (wasMouseDown && !_isMouseDown && _isMouseOver)
			{
				OnClicked();
			}

			return ret;
		}

		protected abstract void OnClicked();
	}
}
