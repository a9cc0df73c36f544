namespace Halfling.Gui
{
    public partial class WidgetEventArgs
    {
        /// <summary>
        /// The widget the event concerns.
        /// </summary>
        public Widget Widget { get; }
    }
}
