namespace Halfling.Geometry.Containers
{
    internal partial class ShapeRectTester<TSearch>
    {
        /// <summary>
        /// The shared tester for Rect positions.
        /// </summary>
        public static new ShapeRectTester<TSearch> Default { get; private set; }
    }
}
