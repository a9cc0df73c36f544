using System;

namespace Halfling.Input
{

    public abstract partial class InputAxis : IInputEventSource
    {

        #region Events

        public event EventHandler<EventArgs> Changed
        {
            add
            {
                //  We compare prior to adding the handler as sometimes our handler may get registered
                //  while invoking (because an event trips while handling a previous event) but we
                //  don't want to double-register with the user input system.
                Boolean registerRequired = ( e_changed == null );
                e_changed += value;
                if ( registerRequired && e_changed != null )
                    ((InputManager.IHiddenMethods)GetInputManager()).RegisterEventSource( this );
            }
            remove
            {
                //  We compare prior to subtracting the handler as sometimes our handler may get registered
                //  while invoking (because an event trips while handling a previous event) but we
                //  don't want to double-register with the user input system.
                Boolean unregisterRequired = ( e_changed != null );
                e_changed -= value;
                // Only removing the last handler unregisters this source. Removing a handler that
                // was never added changes nothing.
                if ( unregisterRequired && e_changed == null )
                    ((InputManager.IHiddenMethods)GetInputManager()).UnregisterEventSource( this );
            }
        }

        #endregion Events

        #region Properties

        /// <summary>
        /// This is the change since the previous poll. For example, a Value of 0.75 and a PrevValue
        /// of 0.25 give a Delta of 0.5.
        /// </summary>
        public Single Delta => ( Value - PrevValue );

        #endregion Properties

        #region Methods

        void IInputEventSource.InvokeEvents()
        {
            if ( e_changed != null )
            {
                Single value = Value, prevVal = PrevValue;
                // Single.Equals treats NaN as equal to NaN, unlike ==, so an axis that stays NaN
                // does not raise Changed on every poll.
                if ( !value.Equals( prevVal ) )
                    e_changed.Invoke( this, EventArgs.Empty );
            }
        }

        #endregion Methods

        #region Operators

        public static implicit operator Single( InputAxis axis )
        {
            if ( axis == null )
                throw new ArgumentNullException( nameof(axis) );

            return axis.Value;
        }

        #endregion Operators

    }

}
