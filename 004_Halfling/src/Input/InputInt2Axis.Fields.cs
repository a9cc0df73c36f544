using System;

namespace Halfling.Input
{
    public abstract partial class InputInt2Axis
    {
        private EventHandler<EventArgs>? e_changed;

        public abstract InputIntAxis X { get; }
        public abstract InputIntAxis Y { get; }

        /// <summary>
        /// The input manager whose polls raise this axis' events.
        /// </summary>
        protected abstract InputManager GetInputManager();

        void IInputEventSource.InvokeEvents()
        {
            // X and Y are compared as one vector, so a move on both in the same frame raises one
            // Changed event.
            if ( e_changed != null && Value != PrevValue )
                e_changed.Invoke( this, EventArgs.Empty );
        }
    }
}
