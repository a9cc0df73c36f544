/*
 * Turns vector delegates into a two-axis input with one axis per component.
 */
using Halfling.Geometry;

using System;

namespace Halfling.Input
{
    public class DelegatedInput2Axis : WrappingInput2Axis
    {
        /// <summary>
        /// Each component read calls the whole vector delegate again.
        /// </summary>
        public DelegatedInput2Axis(InputManager im, Func<Vector2D> value, Func<Vector2D> prevValue)
            : base(im, new DelegatedInputAxis(im, () => value().X, () => prevValue().X),
                  new DelegatedInputAxis(im, () => value().Y, () => prevValue().Y))
        { }
    }
}
