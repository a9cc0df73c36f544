/*
 * Splits delegate-supplied current and previous vectors into separate X and Y axes.
 */
using System;

namespace Halfling.Input
{
	public class DelegatedInput2Axis : WrappingInput2Axis
	{
		public DelegatedInput2Axis(InputManager im, Func<Geometry.Vector2D> value, Func<Geometry.Vector2D> prevValue) : 
			base(im, new DelegatedInputAxis(im, () => value.Invoke().X, () => prevValue.Invoke().X),
				new DelegatedInputAxis(im, () => value.Invoke().Y, () => prevValue.Invoke().Y))
		{
		}
	}
}
