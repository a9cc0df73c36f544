using System.Numerics;

using Halfling.Serialization;

namespace Halfling.Graphics.Text;

/// <summary>
/// A value updated in fixed steps and drawn between them: each <see cref="Update"/> keeps the
/// value it replaces, and <see cref="Lerp"/> gives the value a fraction of the way from that one
/// to <see cref="Current"/>. Reads as <see cref="Current"/>.
/// </summary>
public struct Interpolated<T> where T : INumber<T>
{
	/// <summary>
	/// The value before the last update.
	/// </summary>
	[Serialize]
	public T Previous;

	/// <summary>
	/// The value of the last update.
	/// </summary>
	[Serialize]
	public T Current;

	/// <summary>
	/// Sets the value with no step to draw across: both the previous and the current value.
	/// </summary>
	public void Set(T value)
	{
		Previous = value;
		Current = value;
	}

	/// <summary>
	/// Steps to a new value; the current one becomes the previous one.
	/// </summary>
	public void Update(T value)
	{
		Previous = Current;
		Current = value;
	}

	/// <summary>
	/// The value <paramref name="t"/> of the way (0 to 1) from the previous to the current value.
	/// </summary>
	public readonly T Lerp(float t) => Previous + (Current - Previous) * T.CreateChecked(t);

	public static implicit operator T(Interpolated<T> value) => value.Current;
}
