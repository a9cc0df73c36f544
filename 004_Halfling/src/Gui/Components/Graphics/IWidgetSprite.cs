using Halfling.Geometry;

namespace Halfling.Gui.Components.Graphics
{
    /// <summary>
    /// A sprite drawn by a widget component, whose UVs can be set from outside.
    /// </summary>
    public interface IWidgetSprite
    {
        Rect UVRect { get; set; }
    }
}
