namespace Halfling.Geometry.Containers
{
    public partial class ShapeTester<TSearch, TPos> : IShapeTester<TSearch, TPos>
    {
        /// <summary>
        /// The shared tester, which uses the shapes' own methods.
        /// </summary>
        public static ShapeTester<TSearch, TPos> Default { get; protected set; }
    }
}
