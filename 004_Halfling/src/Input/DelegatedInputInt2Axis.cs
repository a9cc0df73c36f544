using Halfling.Geometry;
using System;

namespace Halfling.Input
{
    /// <summary>
    /// A 2-dimensional input int axis whose axes are determined
    /// by delegate functions.
    /// </summary>
    public class DelegatedInputInt2Axis : WrappingInputInt2Axis
    {
        /// <param name="im">The input manager this axis belongs to</param>
        /// <param name="value">Returns the current value of this input axis</param>
        /// <param name="prevValue">Returns the previous frames value of this input axis.</param>
        public DelegatedInputInt2Axis(InputManager im, Func<IntVector2> value, Func<IntVector2> prevValue)
            : base(im, new DelegatedInputIntAxis(im, () => value().X, () => prevValue().X), new DelegatedInputIntAxis(im, () => value().Y, () => prevValue().Y))
        {
        }
    }
}
