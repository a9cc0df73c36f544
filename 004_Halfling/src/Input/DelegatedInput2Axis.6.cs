/*
 * Turns current and previous vector delegates into one two-axis input built from separate X and Y
 * delegated axes.
 */
using Halfling.Geometry;
using System;

namespace Halfling.Input {
    public class DelegatedInput2Axis : WrappingInput2Axis {
        /// <summary>
        /// Each component lambda calls its delegate again, so reading X and Y invokes value()
        /// twice.
        /// </summary>
        public DelegatedInput2Axis(InputManager im, Func<Vector2D> value, Func<Vector2D> prevValue) :
            base(im, new DelegatedInputAxis(im, () => value().X, () => prevValue().X),
                new DelegatedInputAxis(im, () => value().Y, () => prevValue().Y)) {
        }
    }
}
