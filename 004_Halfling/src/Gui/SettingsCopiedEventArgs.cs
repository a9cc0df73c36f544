/*
 * Event data naming the widget whose settings were copied and the widget that received them.
 */
using System;

namespace Halfling.Gui
{
    public partial class SettingsCopiedEventArgs : EventArgs
    {
        public SettingsCopiedEventArgs(Widget sourceWidget, Widget destWidget)
        {
            this.SourceWidget = sourceWidget;
            this.DestWidget = destWidget;
        }
    }
}
