/*
 * Adapts a pair of current and previous vector delegates into a two-axis input by giving each
 * component its own delegated axis.
 */
using System;

namespace Halfling.Input
{
    public class DelegatedInput2Axis : WrappingInput2Axis
    {
        /// <summary>
        /// Each component lambda calls its vector delegate anew, so reading both axes invokes that
        /// delegate twice.
        /// </summary>
        public DelegatedInput2Axis(InputManager im
            , Func<Geometry.Vector2D> value
            , Func<Geometry.Vector2D> prevValue)
            : base(im,
                  new DelegatedInputAxis(im, () => value().X, () => prevValue().X),
                  new DelegatedInputAxis(im, () => value().Y, () => prevValue().Y))
        {
        }
    }
}
