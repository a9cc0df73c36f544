using Halfling.Gui.Components.Triggers;
using System;

namespace Halfling.Gui.Triggers
{
	/// <summary>
	/// Runs a callback each time the tool-tip label it is attached to is displayed (its tool-tip
	/// display controller raises ToolTipDisplayed).
	/// </summary>
	public class WidgetToolTipDisplayedTrigger : BaseWidgetTrigger
	{
		private readonly Action<ToolTipLabel> _onDisplayed;

		private WidgetToolTipDisplayedTrigger(Action<ToolTipLabel> onDisplayed)
		{
			_onDisplayed = onDisplayed ?? throw new ArgumentNullException(nameof(onDisplayed));
		}

		/// <summary>
		/// A trigger for a <see cref="ToolTipLabel"/>; attaching it to any other widget throws.
		/// </summary>
		public static WidgetToolTipDisplayedTrigger ForToolTipLabel(Action<ToolTipLabel> onDisplayed)
		{
			return new WidgetToolTipDisplayedTrigger(onDisplayed);
		}

		/// <summary>
		/// The clone shares the callback but starts unattached.
		/// </summary>
		public override IWidgetTrigger Clone()
		{
			return new WidgetToolTipDisplayedTrigger(_onDisplayed);
		}

		protected override void OnAttached(Widget widget)
		{
			AsLabel(widget).ToolTipDisplayController.ToolTipDisplayed += OnToolTipDisplayed;
		}

		protected override void OnDetached(Widget widget)
		{
			AsLabel(widget).ToolTipDisplayController.ToolTipDisplayed -= OnToolTipDisplayed;
		}

		private static ToolTipLabel AsLabel(Widget widget)
		{
			return widget as ToolTipLabel
				?? throw new InvalidOperationException("A tool-tip trigger can only be attached to a ToolTipLabel.");
		}

		private void OnToolTipDisplayed(object sender, EventArgs e)
		{
			_onDisplayed.Invoke((ToolTipLabel)Widget);
			Triggered?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler<EventArgs> Triggered;
	}
}
