/*
 * Event data carrying the single widget that an event concerns.
 */
using System;

namespace Halfling.Gui
{
    public partial class WidgetEventArgs : EventArgs
    {
        public WidgetEventArgs(Widget widget)
        {
            this.Widget = widget;
        }
    }
}
