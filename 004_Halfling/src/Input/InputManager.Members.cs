using System;

namespace Halfling.Input
{
    public abstract partial class InputManager
    {
        /// <summary>
        /// Registration of the inputs that raise events; only the inputs themselves call these.
        /// </summary>
        internal interface IHiddenMethods
        {
            void RegisterEventSource( IInputEventSource eventSource );
            void UnregisterEventSource( IInputEventSource eventSource );
        }

        /// <summary>
        /// While set, the keyboard and mouse buttons it refuses read as up.
        /// </summary>
        public IInputFilter? InputFilter { get; set; }

        /// <summary>
        /// Moves this frame's state to the previous frame and reads the devices anew.
        /// </summary>
        protected abstract void UpdateState();

        /// <summary>
        /// Creates the button for an id; called once per id.
        /// </summary>
        protected abstract InputButton CreateButton( InputButtonID id );

        /// <summary>
        /// Creates the axis for an id; called once per id.
        /// </summary>
        protected abstract InputAxis CreateFloatAxis( InputAxisID id );

        /// <summary>
        /// Creates the int axis for an id; called once per id.
        /// </summary>
        protected abstract InputIntAxis CreateIntAxis( InputIntAxisID id );

        /// <summary>
        /// True if the button passes the <see cref="InputFilter"/> (or none is set).
        /// </summary>
        internal Boolean IsAllowed( InputButtonID id )
        {
            return InputFilter == null || InputFilter.AllowsInput( id );
        }
    }
}
