/*
 * Builds integer inputs from delegates. The pair class splits each IntVector2D delegate into
 * separate X and Y integer axes. The single-axis class keeps an input manager plus delegates for
 * the current and previous values, and calls them again on every property read instead of storing
 * a result.
 */
using System;

namespace Halfling.Input
{
	public class DelegatedInputInt2Axis : WrappingInputInt2Axis
	{
        /// <param name="im">Im.</param>
        /// <param name="value">Value.</param>
        /// <param name="prevValue">Previous value.</param>
		public DelegatedInputInt2Axis (InputManager im, Func<Geometry.IntVector2D> value, Func<Geometry.IntVector2D> prevValue) : base (im, new DelegatedInputIntAxis(im, ()=>value.Invoke().X, () => prevValue.Invoke().X), new DelegatedInputIntAxis(im, ()=>value.Invoke().Y, () => prevValue.Invoke().Y))
		{
		}
	}

    public class DelegatedInputIntAxis : InputIntAxis
    {
        private InputManager _im;
        private Func<int> _value;
        private Func<int> _prevValue;
        /// <summary>
        /// Returns the value of the axis.
        /// </summary>
        /// <value>The value.</value>
        public override int Value
        {
            get
            {
                // Calls the delegate on every read, so the value follows whatever it returns at
                // that moment; inside the pair class, each component read calls the whole vector
                // delegate once.
                return _value();
            }
        }

        /// <summary>
        /// Returns the value of the Axis on the previous frame.
        /// </summary>
        /// <value>The value.</value>
        public override int PrevValue
        {
            get
            {
                // Same as Value, but for the delegate given as prevValue.
                return _prevValue();
            }
        }

        public DelegatedInputIntAxis (InputManager im, Func<int> value, Func<int> prevValue)
        {
            // Rejecting a null argument here means Value, PrevValue and GetInputManager can call
            // their fields without null checks.
            if(im==null)
            {
                throw new ArgumentNullException("im");
            }

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            if (prevValue == null)
            {
                throw new ArgumentNullException("prevValue");
            }

            _im = im;
            _value = value;
            _prevValue = prevValue;
        }

        /// <summary>
        /// Gives the base class the manager passed to the constructor.
        /// </summary>
        protected override InputManager GetInputManager()
        {
            return _im;
        }
    }

}
