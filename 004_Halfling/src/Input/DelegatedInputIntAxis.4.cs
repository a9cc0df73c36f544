using System;
using System.Linq;

namespace Halfling.Input
{
    /// <summary>
    /// Game axis based off of a polling function.
    /// </summary>
    public class DelegatedInputIntAxis : InputIntAxis
    {
        /// <summary>
        /// Desired value to return
        /// </summary>
        public override int Value
        {
            get
            {
                // Nothing is cached. Every read of Value calls the polling function again.
                return _value();
            }
        }
        /// <summary>
        /// Desired previous value to return
        /// </summary>
        public override int PrevValue
        {
            get
            {
                // Like Value, this calls the function on every read instead of storing a snapshot.
                return _prevValue();
            }
        }
        /// <summary>
        /// Business logic for returning value
        /// </summary>
        protected readonly Func<int> _value;
        /// <summary>
        /// Business logic for returning previous value
        /// </summary>
        protected readonly Func<int> _prevValue;
        protected readonly InputManager _im;

        /// <summary>
        /// Create an input axis from polling functions.
        /// </summary>
        /// <param name="im">The input manager</param>
        /// <param name="value">The input function</param>
        /// <param name="prevValue">The previous input function</param>
        public DelegatedInputIntAxis(InputManager im, Func<int> value, Func<int> prevValue)
        {
            // All three arguments are required. Rejecting null here makes the error appear at
            // construction, not at the first read.
            if (im == null)
                throw new ArgumentNullException(nameof(im));
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            if (prevValue == null)
                throw new ArgumentNullException(nameof(prevValue));
            _im = im;
            _value = value;
            _prevValue = prevValue;

        }
        /// <summary>
        /// Returns the manager passed to the constructor, which is never null.
        /// </summary>
        protected override InputManager GetInputManager()
        {
            return _im;
        }
    }
}
