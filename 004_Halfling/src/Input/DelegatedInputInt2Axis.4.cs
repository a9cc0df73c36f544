using System;

namespace Halfling.Input
{
    /// <summary>
    /// Game axis based off of a polling function.
    /// </summary>
    public class DelegatedInputInt2Axis : WrappingInputInt2Axis
    {
        /// <summary>
        /// Each axis calls the polling function on its own, so reading both X and Y polls it twice.
        /// </summary>
        public DelegatedInputInt2Axis(InputManager im, Func<Geometry.IntVector2D> value, Func<Geometry.IntVector2D> prevValue) : 
            base(im,
                new DelegatedInputIntAxis(im, () => value().X, () => prevValue().X),
                new DelegatedInputIntAxis(im, () => value().Y, () => prevValue().Y))
        {
        }
    }
}
