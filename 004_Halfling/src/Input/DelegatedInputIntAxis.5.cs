using System;

namespace Halfling.Input {
    public partial class DelegatedInputIntAxis : InputIntAxis {
        /// <summary>
        /// The callback runs on every read and nothing is cached.
        /// </summary>
        public override int Value {
            get {
                return _value();
            }
        }

        public override int PrevValue {
            get {
                return _prevValue();
            }
        }

        /// <summary>
        /// All three arguments are required. The callbacks are only stored here and run when Value
        /// or PrevValue is read.
        /// </summary>
        public DelegatedInputIntAxis(InputManager im, Func<int> value, Func<int> prevValue) {
            if (im == null) {
                throw new ArgumentNullException("im");
            }
            if (value == null) {
                throw new ArgumentNullException("value");
            }
            if (prevValue == null) {
                throw new ArgumentNullException("prevValue");
            }
            _im = im;
            _value = value;
            _prevValue = prevValue;
        }
        protected override InputManager GetInputManager() {
            return _im;
        }
    }
}
