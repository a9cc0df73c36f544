using System;

namespace Halfling.Input
{
    public abstract partial class InputIntAxis : IInputAxis<Int32>
    {
        private EventHandler<EventArgs>? e_changed;

        public abstract Int32 Value { get; }
        public abstract Int32 PrevValue { get; }

        /// <summary>
        /// The input manager whose polls raise this axis' events.
        /// </summary>
        protected abstract InputManager GetInputManager();
    }
}
