using Halfling.Gui.Components.Triggers;
using System;

namespace Halfling.Gui.Triggers
{
	/// <summary>
	/// Runs a callback each time the tool-tip label it is attached to is cleared (its tool-tip
	/// display controller raises ToolTipCleared).
	/// </summary>
	public class WidgetToolTipClearedTrigger : BaseWidgetTrigger
	{
		private readonly Action<ToolTipLabel> _onCleared;

		private WidgetToolTipClearedTrigger(Action<ToolTipLabel> onCleared)
		{
			_onCleared = onCleared ?? throw new ArgumentNullException(nameof(onCleared));
		}

		/// <summary>
		/// A trigger for a <see cref="ToolTipLabel"/>; attaching it to any other widget throws.
		/// </summary>
		public static WidgetToolTipClearedTrigger ForToolTipLabel(Action<ToolTipLabel> onCleared)
		{
			return new WidgetToolTipClearedTrigger(onCleared);
		}

		/// <summary>
		/// The clone shares the callback but starts unattached.
		/// </summary>
		public override IWidgetTrigger Clone()
		{
			return new WidgetToolTipClearedTrigger(_onCleared);
		}

		protected override void OnAttached(Widget widget)
		{
			AsLabel(widget).ToolTipDisplayController.ToolTipCleared += OnToolTipCleared;
		}

		protected override void OnDetached(Widget widget)
		{
			AsLabel(widget).ToolTipDisplayController.ToolTipCleared -= OnToolTipCleared;
		}

		private static ToolTipLabel AsLabel(Widget widget)
		{
			return widget as ToolTipLabel
				?? throw new InvalidOperationException("A tool-tip trigger can only be attached to a ToolTipLabel.");
		}

		private void OnToolTipCleared(object sender, EventArgs e)
		{
			_onCleared.Invoke((ToolTipLabel)Widget);
			Triggered?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler<EventArgs> Triggered;
	}
}
