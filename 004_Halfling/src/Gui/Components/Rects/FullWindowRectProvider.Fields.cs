using Halfling.Windows;

namespace Halfling.Gui.Components.Rects
{
    /// <summary>
    /// A rect that covers a whole window, following its size.
    /// </summary>
    public partial class FullWindowRectProvider : IRectProvider
    {
        private readonly SimpleRectProvider _srp;
        private Window p_window;
    }
}
