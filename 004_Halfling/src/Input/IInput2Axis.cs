using Halfling.Geometry;

namespace Halfling.Input;

/// <summary>
/// A pair of axes, also read as a <see cref="Vector2"/>.
/// </summary>
public interface IInput2Axis<T> : IInputAxis<Vector2>
{
    IInputAxis<T> X { get; }
    IInputAxis<T> Y { get; }
}
