/*
 * Integer counterpart: splits current and previous integer-vector delegates into X and Y delegated
 * integer axes for the wrapping base.
 */
using System;

namespace Halfling.Input
{
    public class DelegatedInputInt2Axis : WrappingInputInt2Axis
    {
        /// <summary>
        /// Each axis re-invokes its delegate per read, so X and Y may come from different calls.
        /// </summary>
        public DelegatedInputInt2Axis(InputManager im, Func<Geometry.IntVector2D> value, Func<Geometry.IntVector2D> prevValue)
            : base(im, 
                  new DelegatedInputIntAxis(im, () => value().X, () => prevValue().X),
                  new DelegatedInputIntAxis(im, () => value().Y, () => prevValue().Y))
        {
        }
    }
}
