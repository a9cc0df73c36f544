using Halfling.Geometry;

namespace Halfling.Gui.Components.Rects
{
    public partial class RectEventArgs
    {
        /// <summary>
        /// The rect before the change, for the local-rect events of a widget; an empty rect when
        /// there was none.
        /// </summary>
        public Rect OldLocalRect => OldRect.GetValueOrDefault();
    }
}
