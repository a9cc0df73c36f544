using System;

namespace Halfling.Input
{

    public abstract partial class InputIntAxis : IInputEventSource, IInputAxis<Single>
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
                if ( unregisterRequired && e_changed == null )
                    ((InputManager.IHiddenMethods)GetInputManager()).UnregisterEventSource( this );
            }
        }

        #endregion Events

        #region Properties

        /// <summary>
        /// Delta is the integer difference returned as a Single. For example, a Value of 640 and a
        /// PrevValue of 600 give 40.0.
        /// </summary>
        public Single Delta => ( Value - PrevValue );

        /// <summary>
        /// This explicit float view of the integer reading lets the axis be used wherever an
        /// IInputAxis&lt;Single&gt; is expected.
        /// </summary>
        Single IInputAxis<Single>.Value => Value;
        Single IInputAxis<Single>.PrevValue => PrevValue;

        #endregion Properties

        #region Methods

        void IInputEventSource.InvokeEvents()
        {
            // Integers have no NaN, so plain != is enough to detect a change since the last poll.
            if ( e_changed != null && Value != PrevValue )
                e_changed.Invoke( this, EventArgs.Empty );
        }

        #endregion Methods

        #region Operators

        public static implicit operator Int32( InputIntAxis axis )
        {
            if ( axis == null )
                throw new ArgumentNullException( nameof(axis) );

            return axis.Value;
        }
        /// <summary>
        /// This conversion lets the axis feed float math directly, so an axis reading 7 converts to
        /// 7.0.
        /// </summary>
        public static implicit operator Single( InputIntAxis axis )
        {
            if ( axis == null )
                throw new ArgumentNullException( nameof(axis) );

            return axis.Value;
        }

        #endregion Operators

    }

}
