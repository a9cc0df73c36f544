using System;

namespace Halfling.Input
{

    public abstract partial class InputButton : IInputEventSource
    {

        #region Events

        /// <summary>
        /// Pressed and Released share one registration with the manager. It is made when the first
        /// handler of either event is added and dropped only when both events have none.
        /// </summary>
        public event EventHandler<EventArgs> Pressed
        {
            add
            {
                //  We compare prior to adding the handler as sometimes our handler may get registered
                //  while invoking (because an event trips while handling a previous event) but we
                //  don't want to double-register with the user input system.
                Boolean registerRequired = ( e_pressed == null && e_released == null );
                e_pressed += value;
                if ( registerRequired && e_pressed != null )
                    ((InputManager.IHiddenMethods)GetInputManager()).RegisterEventSource( this );
            }
            remove
            {
                //  We compare prior to subtracting the handler as sometimes our handler may get registered
                //  while invoking (because an event trips while handling a previous event) but we
                //  don't want to double-register with the user input system.
                Boolean unregisterRequired = ( e_pressed != null && e_released == null );
                e_pressed -= value;
                if ( unregisterRequired && e_pressed == null )
                    ((InputManager.IHiddenMethods)GetInputManager()).UnregisterEventSource( this );
            }
        }
        public event EventHandler<EventArgs> Released
        {
            add
            {
                //  We compare prior to adding the handler as sometimes our handler may get registered
                //  while invoking (because an event trips while handling a previous event) but we
                //  don't want to double-register with the user input system.
                Boolean registerRequired = ( e_released == null && e_pressed == null );
                e_released += value;
                if ( registerRequired && e_released != null )
                    ((InputManager.IHiddenMethods)GetInputManager()).RegisterEventSource( this );
            }
            remove
            {
                //  We compare prior to subtracting the handler as sometimes our handler may get registered
                //  while invoking (because an event trips while handling a previous event) but we
                //  don't want to double-register with the user input system.
                Boolean unregisterRequired = ( e_released != null && e_pressed == null );
                e_released -= value;
                if ( unregisterRequired && e_released == null )
                    ((InputManager.IHiddenMethods)GetInputManager()).UnregisterEventSource( this );
            }
        }

        #endregion Events

        #region Properties

        /// <summary>
        /// This is true only on the poll where the button goes from up to down, for example when
        /// IsDown is true and WasDown is false.
        /// </summary>
        public virtual Boolean WasPressed => ( IsDown && !WasDown );
        public virtual Boolean WasReleased => ( !IsDown && WasDown );

        #endregion Properties

        #region Methods

        void IInputEventSource.InvokeEvents()
        {
            // At most one event fires per poll. A press and a release cannot both hold, because
            // they need opposite IsDown values.
            if ( e_pressed != null && WasPressed )
                e_pressed.Invoke( this, EventArgs.Empty );
            else if ( e_released != null && WasReleased )
                e_released.Invoke( this, EventArgs.Empty );
        }

        #endregion Methods

        #region Operators

        public static implicit operator Boolean( InputButton btn )
        {
            return btn.IsDown;
        }

        #endregion Operators

    }

}
