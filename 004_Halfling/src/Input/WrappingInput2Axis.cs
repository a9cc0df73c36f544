using System;

namespace Halfling.Input
{
    /// <summary>
    /// A 2-dimensional input axis made of two existing axes.
    /// </summary>
    public class WrappingInput2Axis : Input2Axis
    {
        private readonly InputManager _im;
        private readonly InputAxis _x;
        private readonly InputAxis _y;

        public override InputAxis X => _x;
        public override InputAxis Y => _y;

        /// <param name="im">The input manager this axis belongs to</param>
        /// <param name="x">The horizontal axis</param>
        /// <param name="y">The vertical axis</param>
        public WrappingInput2Axis(InputManager im, InputAxis x, InputAxis y)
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
