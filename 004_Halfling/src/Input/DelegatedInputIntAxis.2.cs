using System;
using System.Linq;

namespace Halfling.Input
{
    /// <summary>
    /// An axis whose value is derived from given delegates.
    /// </summary>
    public partial class DelegatedInputIntAxis : InputIntAxis
    {
        /// <summary>
        /// Calls the delegate on each read; nothing is cached, so two reads can differ.
        /// </summary>
        public override int Value => _value();

        public override int PrevValue => _prevValue();

        /// <summary>
        /// See <see cref="InputValue.InputValue(InputManager)"/>
        /// </summary>
        public DelegatedInputIntAxis(InputManager im, Func<int> value, Func<int> prevValue)
        {
            // Nulls are rejected here so a missing delegate fails at construction, not on the
            // first read.
            if(im == null)
            {
                throw new ArgumentNullException(nameof(im));
            }
            if(value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            if(prevValue == null)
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
