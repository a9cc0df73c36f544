using System;

namespace Halfling.Input
{
    /// <summary>
    /// An input axis whose values are determined by delegate functions.
    /// </summary>
    public partial class DelegatedInputAxis : InputAxis
    {
        /// <summary>
        /// The callbacks run on every read and nothing is cached, so each access reflects the
        /// callback's result at that moment.
        /// </summary>
        public override float Value { get { return _value(); } }
        public override float PrevValue { get { return _prevValue(); } }

        /// <param name="im">The input manager this axis belongs to</param>
        /// <param name="value">Returns the current value of this input axis</param>
        /// <param name="prevValue">Returns the previous frames value of this input axis.</param>
        public DelegatedInputAxis(InputManager im, Func<float> value, Func<float> prevValue)
        {
            // Null callbacks are rejected here so the failure appears at construction rather than
            // at the first read of Value or PrevValue.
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
