using System;

namespace Halfling.Input
{
    public partial class DelegatedInputIntAxis : InputIntAxis
    {
        /// <summary>
        /// Each read calls the supplied function, so nothing is cached.
        /// </summary>
        public override int Value
        {
            get
            {
                return _value();
            }
        }
        public override int PrevValue
        {
            get
            {
                return _prevValue();
            }
        }
        public DelegatedInputIntAxis(InputManager im, Func<int> value, Func<int> prevValue)
        {
            // All three arguments are required. A null throws ArgumentNullException before any
            // field is set.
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
        protected override InputManager GetInputManager()
        {
            return _im;
        }
    }
}
