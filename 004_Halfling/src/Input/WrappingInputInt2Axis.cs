using System;

namespace Halfling.Input
{
    /// <summary>
    /// A 2-dimensional input int axis made of two existing int axes.
    /// </summary>
    public class WrappingInputInt2Axis : InputInt2Axis
    {
        private readonly InputManager _im;
        private readonly InputIntAxis _x;
        private readonly InputIntAxis _y;

        public override InputIntAxis X => _x;
        public override InputIntAxis Y => _y;

        /// <param name="im">The input manager this axis belongs to</param>
        /// <param name="x">The horizontal axis</param>
        /// <param name="y">The vertical axis</param>
        public WrappingInputInt2Axis(InputManager im, InputIntAxis x, InputIntAxis y)
        {
            if (im == null) { throw new ArgumentNullException(nameof(im)); }
            if (x == null) { throw new ArgumentNullException(nameof(x)); }
            if (y == null) { throw new ArgumentNullException(nameof(y)); }

            _im = im;
            _x = x;
            _y = y;
        }

        protected override InputManager GetInputManager()
        {
            return _im;
        }
    }
}
