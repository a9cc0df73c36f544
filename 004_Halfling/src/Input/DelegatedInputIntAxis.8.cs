using System;

namespace Halfling.Input
{
    public class DelegatedInputIntAxis : InputIntAxis
    {
        InputManager _im;
        Func<int> _value;
        Func<int> _prevValue;

        /// <summary>
        /// Both values go through the delegates on every access and nothing is cached, so reads
        /// always reflect the supplier.
        /// </summary>
        public override int Value => _value();
        public override int PrevValue => _prevValue();

        /// <summary>
        /// Null arguments are rejected here instead of failing later on a read.
        /// </summary>
        public DelegatedInputIntAxis(InputManager im, Func<int> value, Func<int> prevValue)
        {
            if (im == null)
            {
                throw new ArgumentNullException(nameof(im));
            }
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            if (prevValue == null)
            {
                throw new ArgumentNullException(nameof(prevValue));
            }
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
