using System;

namespace Halfling.Input
{
    public class DelegatedInputIntAxis : InputIntAxis 
    {
        private InputManager _im;
        private Func<Int32> _value;
        private Func<Int32> _prevValue;
        /// <summary>
        /// Both values come from the delegates on each access and are never cached.
        /// </summary>
        public override int Value => _value();
        public override int PrevValue => _prevValue();
        public DelegatedInputIntAxis(InputManager im, Func<Int32> value, Func<Int32> prevValue)
        {
            // Nulls are rejected here so Value and PrevValue never invoke a missing delegate.
            if (im == null) throw new ArgumentNullException("im");
            if (value == null) throw new ArgumentNullException("value");
            if (prevValue == null) throw new ArgumentNullException("prevValue");
            _im = im;
            _value = value;
            _prevValue = prevValue;
        }

        protected override InputManager GetInputManager() => _im;
    }
}
