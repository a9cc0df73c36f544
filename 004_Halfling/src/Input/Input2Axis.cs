using System;
using Halfling.Geometry;

namespace Halfling.Input
{

    public abstract partial class Input2Axis : IInputEventSource, IInput2Axis<float>
    {

        #region Events

        /// <summary>
        /// Changed is raised at most once per poll and only while at least one handler is attached,
        /// because the manager polls this axis only between the first add and the last remove.
        /// </summary>
        public event EventHandler<EventArgs> Changed
        {
            add
            {
                //  We compare prior to adding the handler as sometimes our handler may get registered
                //  while invoking (because an event trips while handling a previous event) but we
                //  don't want to double-register with the user input system.
                Boolean registerRequired = ( e_changed == null );
                e_changed += value;
                // The second null check skips registration when a null handler was added, since
                // adding null leaves the delegate unchanged.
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

        IInputAxis<float> IInput2Axis<float>.X => X;
        IInputAxis<float> IInput2Axis<float>.Y => Y;

        public virtual Vector2 Value => new Vector2( X, Y );

        public virtual Vector2 PrevValue => new Vector2( X.PrevValue, Y.PrevValue );

        #endregion Properties

        #region Methods

        void IInputEventSource.InvokeEvents()
        {
            if ( e_changed != null )
            {
                Vector2 value = Value, prevVal = PrevValue;
                // X and Y are compared as one vector, so a move on both components in the same
                // frame raises a single Changed event.
                if ( !value.Equals( prevVal ) )
                    e_changed.Invoke( this, EventArgs.Empty );
            }
        }

        #endregion Methods

        #region Operators

        public static implicit operator Vector2( Input2Axis axis )
        {
            if ( axis == null )
                throw new ArgumentNullException( nameof(axis) );

            return axis.Value;
        }

        #endregion Operators

    }

}
