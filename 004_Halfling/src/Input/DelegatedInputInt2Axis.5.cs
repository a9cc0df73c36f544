/*
 * Splits current and previous IntVector2D delegates into X and Y integer axes, wrapped as one
 * two-axis input.
 */
using Halfling.Geometry;
using System;

namespace Halfling.Input {
    public class DelegatedInputInt2Axis : WrappingInputInt2Axis {
        /// <summary>
        /// Each axis lambda calls its delegate anew, so X and Y come from separate calls.
        /// </summary>
        public DelegatedInputInt2Axis(InputManager im, Func<IntVector2D> value, Func<IntVector2D> prevValue) :
            base(im, new DelegatedInputIntAxis(im, () => value().X, () => prevValue().X),
                new DelegatedInputIntAxis(im, () => value().Y, () => prevValue().Y)) {
        }
    }
}
