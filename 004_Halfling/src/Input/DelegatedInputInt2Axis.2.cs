using Halfling.Geometry;
using System;
using System.Linq;

namespace Halfling.Input
{
    /// <summary>
    /// An integer axis pair that gets its values from a method.
    /// </summary>
    public class DelegatedInputInt2Axis : WrappingInputInt2Axis
    {
        /// <summary>
        /// See <see cref="InputValue.InputValue(InputManager)"/>
        /// </summary>
        public DelegatedInputInt2Axis(InputManager im, Func<IntVector2D> value, Func<IntVector2D> prevValue)
            : base(im, new DelegatedInputIntAxis(im, () => value().X, () => prevValue().X),
                       new DelegatedInputIntAxis(im, () => value().Y, () => prevValue().Y))
        {

        }
    }
}
