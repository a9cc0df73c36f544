using Halfling.Geometry;
using System;

namespace Halfling.Input
{
	/// <summary>
	/// An <see cref="IInputInt2Axis"/> that wraps user supplied values and previous values.
	/// </summary>
	public class DelegatedInputInt2Axis : WrappingInputInt2Axis
	{
		/// <summary>
		/// Main constructor 
		/// </summary>
		public DelegatedInputInt2Axis(InputManager im, Func<IntVector2D> value, Func<IntVector2D> prevValue) : base(im,
		new DelegatedInputIntAxis(im, () => value().X, () => prevValue().X),
		new DelegatedInputIntAxis(im, () => value().Y, () => prevValue().Y))
		{
		}
	}
}
