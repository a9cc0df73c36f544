using Halfling.Geometry;

namespace Halfling.Gui.Components.Rects
{
    public partial class RectEventArgs
    {
        /// <summary>
        /// The rect after the change.
        /// </summary>
        public Rect? NewRect { get; }

        /// <summary>
        /// The rect before the change, or null when there was none.
        /// </summary>
        public Rect? OldRect { get; }
    }
}
