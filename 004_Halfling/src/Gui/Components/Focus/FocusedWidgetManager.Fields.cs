namespace Halfling.Gui.Components.Focus
{
    /// <summary>
    /// Holds which one widget has a kind of focus (keyboard focus, an open menu...).
    /// </summary>
    public partial class FocusedWidgetManager
    {
        private Widget? p_focusedWidget;
    }
}
