using Halfling.Events;
using Halfling.Graphics;
using System;

namespace Halfling.Gui.Components.Focus
{
    public partial class FocusedWidgetManager
    {
        #region Widget FocusedWidget { get; }

        public event EventHandler<ValueChangedEventArgs<Widget?>>? FocusedWidgetChanged;

        public Widget? FocusedWidget
        {
            get => p_focusedWidget;
            private set
            {
                // The event fires only on an actual change, after the field is updated, so
                // handlers reading FocusedWidget see the new widget.
                if (value != p_focusedWidget)
                {
                    Widget? oldValue = p_focusedWidget;
                    p_focusedWidget = value;
                    FocusedWidgetChanged?.Invoke(this, new ValueChangedEventArgs<Widget?>(oldValue, FocusedWidget));
                }
            }
        }

        /// <summary>
        /// Attempts to focus on the specified widget. Returns true if successful, or false otherwise.
        /// Currently, always returns true.
        /// </summary>
        /// <param name="widget">The Widget we would like to focus on.</param>
        public bool RequestFocus(Widget widget)
        {
            if (widget == null)
                throw new ArgumentNullException(nameof(widget));

            // Requesting focus for the widget that already has it raises no event.
            FocusedWidget = widget;
            return true;
        }

        /// <summary>
        /// Always succeeds, no args.
        /// </summary>
        public void RelinquishFocus()
        {
            // Raises no event when nothing was focused.
            FocusedWidget = null;
        }

        #endregion
    }
}
