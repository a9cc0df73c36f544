using System;

namespace Halfling.Input
{
    public abstract partial class InputButton : IInputButton
    {
        private EventHandler<EventArgs>? e_pressed;
        private EventHandler<EventArgs>? e_released;

        /// <summary>
        /// True while the button is down this frame.
        /// </summary>
        public abstract Boolean IsDown { get; }
        /// <summary>
        /// True if the button was down in the previous frame.
        /// </summary>
        public abstract Boolean WasDown { get; }

        /// <summary>
        /// The input manager whose polls raise this button's events.
        /// </summary>
        protected abstract InputManager GetInputManager();
    }
}
