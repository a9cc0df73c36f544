/*
 * Event data for a rectangle change, holding the new rect and an optional previous one.
 */
using Halfling.Geometry;

namespace Halfling.Gui.Components.Rects
{
    public partial class RectEventArgs : System.EventArgs
    {
        public RectEventArgs(Rect newRect, Rect? oldRect)
        {
            NewRect = newRect;
            // A null old rect is stored as passed.
            OldRect = oldRect;
        }
    }
}
