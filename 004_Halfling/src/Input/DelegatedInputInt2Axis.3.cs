/*
 * Turns integer-vector delegates into a two-axis integer input with one axis per component.
 */
using Halfling.Geometry;

using System;

namespace Halfling.Input
{
    public class DelegatedInputInt2Axis : WrappingInputInt2Axis
    {
        /// <summary>
        /// X and Y are read through separate calls to the vector delegate.
        /// </summary>
        public DelegatedInputInt2Axis(InputManager im, Func<IntVector2D> value, Func<IntVector2D> prevValue)
            : base(im, new DelegatedInputIntAxis(im, () => value().X, () => prevValue().X),
                  new DelegatedInputIntAxis(im, () => value().Y, () => prevValue().Y))
        { }
    }
}
