namespace Halfling.Geometry
{
    /// <summary>
    /// A value that can make a copy of itself, typed.
    /// </summary>
    public interface ICloneable<out T>
    {
        T Clone();
    }
}
