using System;

namespace Halfling.Input
{
    public abstract partial class Input2Axis
    {
        private EventHandler<EventArgs>? e_changed;

        public abstract InputAxis X { get; }
        public abstract InputAxis Y { get; }

        /// <summary>
        /// The input manager whose polls raise this axis' events.
        /// </summary>
        protected abstract InputManager GetInputManager();
    }
}
