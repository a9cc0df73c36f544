using System;

namespace Halfling.Input
{
    public abstract partial class InputAxis : IInputAxis<Single>
    {
        private EventHandler<EventArgs>? e_changed;

        public abstract Single Value { get; }
        public abstract Single PrevValue { get; }

        /// <summary>
        /// The input manager whose polls raise this axis' events.
        /// </summary>
        protected abstract InputManager GetInputManager();
    }
}
