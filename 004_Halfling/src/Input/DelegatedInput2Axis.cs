using Halfling.Geometry;
using System;

namespace Halfling.Input
{
    /// <summary>
    /// A 2-dimensional input axis where each axis is determined by delegate functions.
    /// </summary>
    public class DelegatedInput2Axis : WrappingInput2Axis
    {
        /// <param name="im">The input manager this axis belongs to</param>
        /// <param name="value">Returns the current value of this input axis</param>
        /// <param name="prevValue">Returns the previous frames value of this input axis.</param>
        public DelegatedInput2Axis(InputManager im, Func<Vector2> value, Func<Vector2> prevValue)
            : base(im, new DelegatedInputAxis(im, () => value().X, () => prevValue().X), new DelegatedInputAxis(im, () => value().Y, () => prevValue().Y))
        {
        }
    }
}
