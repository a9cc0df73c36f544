using System;
using Halfling.Geometry;

namespace Halfling.Input
{

    public abstract partial class InputInt2Axis : IInputEventSource, IInput2Axis<int>, IInput2Axis<float>
    {

        #region Events

        /// <summary>
        /// The manager registers this source only on the first add and unregisters it only on the
        /// last remove, so it appears at most once in the manager's list.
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
        /// This axis implements both the int and float two-axis interfaces, so it can be passed
        /// where a float pair is expected. Both views return the same X and Y objects.
        /// </summary>
        IInputAxis<int> IInput2Axis<int>.X => X;
        IInputAxis<int> IInput2Axis<int>.Y => Y;

        IInputAxis<float> IInput2Axis<float>.X => X;
        IInputAxis<float> IInput2Axis<float>.Y => Y;

        public virtual IntVector2 Value => new IntVector2( X, Y );

        public virtual IntVector2 PrevValue => new IntVector2( X.PrevValue, Y.PrevValue );

        /// <summary>
        /// The float view converts the same integer readings, so (3, -2) becomes (3.0, -2.0).
        /// </summary>
        Vector2 IInputAxis<Vector2>.Value => new Vector2( X, Y );
        Vector2 IInputAxis<Vector2>.PrevValue => new Vector2( X.PrevValue, Y.PrevValue );

        #endregion Properties

        #region Operators

        public static implicit operator IntVector2( InputInt2Axis axis )
        {
            if ( axis == null )
                throw new ArgumentNullException( nameof(axis) );

            return axis.Value;
        }
        public static implicit operator Vector2( InputInt2Axis axis )
        {
            if ( axis == null )
                throw new ArgumentNullException( nameof(axis) );

            // Reading into an IntVector2 first means the return goes through IntVector2's implicit
            // conversion to Vector2.
            IntVector2 intVec = axis.Value;
            return intVec;
        }

        #endregion Operators

    }

}
