using Halfling.Geometry;
using System;
using System.Linq;

namespace Halfling.Input
{
    /// <summary>
    /// An axis that gets its values from a method.
    /// </summary>
    public class DelegatedInput2Axis : WrappingInput2Axis
    {
        /// <summary>
        /// See <see cref="InputValue.InputValue(InputManager)"/>
        /// </summary>
        public DelegatedInput2Axis(InputManager im, Func<Vector2D> value, Func<Vector2D> prevValue)
            : base(im, new DelegatedInputAxis(im, () => value().X, () => prevValue().X),
                       new DelegatedInputAxis(im, () => value().Y, () => prevValue().Y))
        {

        }
    }
}
