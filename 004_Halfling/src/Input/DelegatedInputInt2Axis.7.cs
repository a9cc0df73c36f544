/*
 * Integer counterpart: wraps current and previous integer-vector delegates as one two-axis input
 * of separate X and Y integer axes.
 */
using System;
using Halfling.Geometry;

namespace Halfling.Input
{
    public class DelegatedInputInt2Axis : WrappingInputInt2Axis
    {
        public DelegatedInputInt2Axis(InputManager im, Func<IntVector2D> value, Func<IntVector2D> prevValue)
            : base(im,
                   new DelegatedInputIntAxis(im, () => value(). X , () => prevValue().X),
                   new DelegatedInputIntAxis(im, () => value(). Y , () => prevValue().Y)
            )
        {
        }
    }
}
