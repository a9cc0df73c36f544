using System;

namespace Halfling.Input
{
    /// <summary>
    /// An input button whose state is determined by delegate functions
    /// </summary>
    public partial class DelegatedInputButton : InputButton
    {
        /// <summary>
        /// Both callbacks run on each access. Edge detection depends on the two callbacks agreeing
        /// about frame boundaries.
        /// </summary>
        public override bool IsDown => _isDown();
        public override bool WasDown => _wasDown();

        /// <param name="im">The input manager this button belongs to</param>
        /// <param name="isDown">Returns true if this button is currently down</param>
        /// <param name="wasDown">Returns true if this button was down in the previous frame</param>
        public DelegatedInputButton(InputManager im, Func<bool> isDown, Func<bool> wasDown)
        {
            // Null checks happen at construction, so IsDown and WasDown can invoke their delegates
            // without checking.
            if (im == null) { throw new ArgumentNullException(nameof(im)); }
            if (isDown == null) { throw new ArgumentNullException(nameof(isDown)); }
            if (wasDown == null) { throw new ArgumentNullException(nameof(wasDown)); }

            _im = im;
            _isDown = isDown;

            _wasDown = wasDown;
        }

        protected override InputManager GetInputManager()
        {
            return _im;
        }
    }
}
