using Halfling.Geometry;

namespace Halfling.Gui.Components.ToolTips
{
    public partial class WidgetToolTipDisplayController
    {
        /// <summary>
        /// With AutoPosition, places the display's ToolTipCorner on the source's SourceCorner (plus
        /// PositionOffset). When the preferred space does not fit on a side and the other side
        /// has more room, the display goes to the other side of the source (corners and offset
        /// mirrored). MatchWidth and MatchHeight size the display to the source.
        /// </summary>
        private void Reposition()
        {
            if (!AutoPosition || _curSource == null || this.Widget == null || this.Widget.Parent == null)
            {
                return;
            }

            Corner sourceCorner = SourceCorner;
            Corner toolTipCorner = ToolTipCorner;
            Vector2 offset = PositionOffset;

            MeasureHorizontalSpace(out float hAmount, out float hOpposite);
            if (hAmount < GetPreferredHorizontalSpace() && hOpposite > hAmount)
            {
                sourceCorner = FlipHorizontal(sourceCorner);
                toolTipCorner = FlipHorizontal(toolTipCorner);
                offset.X = -offset.X;
            }

            MeasureVerticalSpace(out float vAmount, out float vOpposite);
            if (vAmount < GetPreferredVerticalSpace() && vOpposite > vAmount)
            {
                sourceCorner = FlipVertical(sourceCorner);
                toolTipCorner = FlipVertical(toolTipCorner);
                offset.Y = -offset.Y;
            }

            Rect sourceRect = _curSource.RectProvider.ScreenRect;
            Rect rect = this.Widget.ScreenRect;
            if (MatchWidth)
            {
                rect.Width = sourceRect.Width;
            }
            if (MatchHeight)
            {
                rect.Height = sourceRect.Height;
            }

            Vector2 target = GetCornerLocation(_curSource.RectProvider, sourceCorner) + offset;
            bool left = toolTipCorner == Corner.TopLeft || toolTipCorner == Corner.BottomLeft;
            bool top = toolTipCorner == Corner.TopLeft || toolTipCorner == Corner.TopRight;
            rect.X = left ? target.X : target.X - rect.Width;
            rect.Y = top ? target.Y : target.Y - rect.Height;

            // Kept inside the parent where it fits.
            Rect parentRect = this.Widget.Parent.RectProvider.ScreenRect;
            if (rect.Right > parentRect.Right) rect.X = parentRect.Right - rect.Width;
            if (rect.Left < parentRect.Left) rect.X = parentRect.Left;
            if (rect.Bottom > parentRect.Bottom) rect.Y = parentRect.Bottom - rect.Height;
            if (rect.Top < parentRect.Top) rect.Y = parentRect.Top;

            if (rect != this.Widget.ScreenRect)
            {
                this.Widget.ScreenRect = rect;
            }
        }
    }
}
