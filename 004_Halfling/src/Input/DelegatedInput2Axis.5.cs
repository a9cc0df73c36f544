using System;
using System.Linq;

namespace Halfling.Input
{
    /// <summary>
    /// Game axis based off of a polling function.
    /// </summary>
    public class DelegatedInput2Axis : WrappingInput2Axis
    {
        /// <summary>
        /// Create an input axis from polling functions.
        /// </summary>
        /// <param name="im">The input manager</param>
        /// <param name="value">The input function</param>
        /// <param name="prevValue">The previous input function</param>
        public DelegatedInput2Axis(InputManager im, Func<Geometry.Vector2D> value, Func<Geometry.Vector2D> prevValue) :
            base(im,
                new DelegatedInputAxis(im, () => value().X, () => prevValue().X),
                new DelegatedInputAxis(im, () => value().Y, () => prevValue().Y))
        {
        }

    }
}
