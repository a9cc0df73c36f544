using System.Collections.Generic;

namespace Halfling.Gui.Components.Triggers
{
    public partial class WidgetTriggerManager
    {
        private readonly List<IWidgetTrigger> _triggers;

        /// <summary>The widget the triggers are attached to.</summary>
        private readonly Widget _widget;
    }
}
