using System;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Triggers;

namespace Halfling.Gui.Triggers
{
	/// <summary>
	/// Calls back each time the widget's screen rect changes.
	/// </summary>
	public class WidgetScreenRectChangedTrigger : BaseWidgetTrigger, ITrigger
	{
		private readonly Action<Widget, RectEventArgs> _onScreenRectChanged;

		public WidgetScreenRectChangedTrigger(Action<Widget, RectEventArgs> onScreenRectChanged)
		{
			_onScreenRectChanged = onScreenRectChanged ?? throw new ArgumentNullException(nameof(onScreenRectChanged));
		}

		/// <summary>
		/// Raised after each callback, once per screen rect change.
		/// </summary>
		public event EventHandler<EventArgs> Triggered;

		public override IWidgetTrigger Clone()
		{
			// The clone shares the callback but is not attached.
			return new WidgetScreenRectChangedTrigger(_onScreenRectChanged);
		}

		protected override void OnAttached(Widget widget)
		{
			widget.ScreenRectChanged += OnScreenRectChanged;
		}

		protected override void OnDetached(Widget widget)
		{
			// After detaching, no further callbacks run for that widget.
			widget.ScreenRectChanged -= OnScreenRectChanged;
		}

		private void OnScreenRectChanged(object sender, RectEventArgs e)
		{
			// The callback runs before Triggered is raised.
			_onScreenRectChanged(Widget, e);
			Triggered?.Invoke(this, EventArgs.Empty);
		}
	}
}
