using Halfling.Geometry;
using System;

namespace Halfling.Input
{
	/// <summary>
	/// An <see cref="IInput2Axis"/> that wraps user supplied values and previous values.
	/// </summary>
	public class DelegatedInput2Axis : WrappingInput2Axis
	{
		/// <summary>
		/// Main constructor 
		/// </summary>
		public DelegatedInput2Axis(InputManager im, Func<Vector2D> value, Func<Vector2D> prevValue) : base(im,
		new DelegatedInputAxis(im, () => value().X, () => prevValue().X),
		new DelegatedInputAxis(im, () => value().Y, () => prevValue().Y))
		{
		}
	}
}
