using System;

namespace Halfling.Input
{
    /// <summary>
    /// An input int axis whose values are determined by delegate
    /// functions.
    /// </summary>
    public partial class DelegatedInputIntAxis : InputIntAxis
    {
        /// <summary>
        /// Each read calls the callback again, so repeated reads within a frame can differ if the
        /// source changes.
        /// </summary>
        public override int Value { get { return _value(); } }
        public override int PrevValue { get { return _prevValue(); } }

        /// <param name="im">The input manager this axis belongs to</param>
        /// <param name="value">Returns the current value of this input axis</param>
        /// <param name="prevValue">Returns the previous frames value of this input axis.</param>
        public DelegatedInputIntAxis(InputManager im, Func<int> value, Func<int> prevValue)
        {
            // Null checks happen at construction, so a missing callback fails here rather than on
            // the first Value or PrevValue read.
            if (im == null) { throw new ArgumentNullException(nameof(im)); }
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            if (prevValue == null) { throw new ArgumentNullException(nameof(prevValue)); }

            _im = im;
            _value = value;
            _prevValue = prevValue;
        }

        protected override InputManager GetInputManager()
        {
            return _im;
        }
    }
}
