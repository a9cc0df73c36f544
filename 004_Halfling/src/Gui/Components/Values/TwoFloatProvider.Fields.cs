using Halfling.Geometry;

namespace Halfling.Gui.Components.Values
{
    /// <summary>
    /// A vector made of two float values.
    /// </summary>
    public partial class TwoFloatProvider : IValueProvider<Vector2>
    {
        private readonly IValueProvider<float> _x;
        private readonly IValueProvider<float> _y;
    }
}
