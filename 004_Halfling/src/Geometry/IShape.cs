namespace Halfling.Geometry
{
    /// <summary>
    /// Any shape: it can be tested against any other shape through the IShape methods.
    /// </summary>
    public interface IShape : IShapeMethods<IShape>
    {
    }
}
