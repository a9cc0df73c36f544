/*
 * Wraps current and previous vector delegates as one two-axis input built from separate X and Y
 * axes.
 */
using System;
using Halfling.Geometry;

namespace Halfling.Input
{
    public class DelegatedInput2Axis : WrappingInput2Axis
    {
        public DelegatedInput2Axis(InputManager im, Func<Vector2D> value, Func<Vector2D> prevValue)
            : base(im,
                   new DelegatedInputAxis(im, () => value(). X , () => prevValue().X),
                   new DelegatedInputAxis(im, () => value(). Y , () => prevValue().Y)
            )
        {
        }
    }
}
