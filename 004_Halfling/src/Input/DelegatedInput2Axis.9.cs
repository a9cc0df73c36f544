/*
 * Turns a current and a previous vector delegate into a two-axis input by giving the base class
 * one delegated axis for X and one for Y, with each axis calling the vector delegate again on
 * every read.
 */
using System;

namespace Halfling.Input
{
	public class DelegatedInput2Axis : WrappingInput2Axis
	{
        /// <param name="im">Im.</param>
        /// <param name="value">Value.</param>
        /// <param name="prevValue">Previous value.</param>
		public DelegatedInput2Axis (InputManager im, Func<Geometry.Vector2D> value, Func<Geometry.Vector2D> prevValue) : base (im, new DelegatedInputAxis(im, ()=>value.Invoke().X, () => prevValue.Invoke().X), new DelegatedInputAxis(im, ()=>value.Invoke().Y, () => prevValue.Invoke().Y))
		{
		}
	}

}
