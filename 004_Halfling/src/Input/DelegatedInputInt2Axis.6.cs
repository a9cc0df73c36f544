/*
 * Splits delegate-supplied current and previous integer vectors into separate X and Y integer
 * axes.
 */
using System;

namespace Halfling.Input
{
	public class DelegatedInputInt2Axis : WrappingInputInt2Axis
	{
		public DelegatedInputInt2Axis(InputManager im, Func<Geometry.IntVector2D> value, Func<Geometry.IntVector2D> prevValue) :
			base(im, new DelegatedInputIntAxis(im, () => value.Invoke().X, () => prevValue.Invoke().X),
				new DelegatedInputIntAxis(im, () => value.Invoke().Y, () => prevValue.Invoke().Y))
		{
		}
	}
}
