using System;
using Halfling.Events;
using Halfling.Serialization;

namespace Halfling.Network.Rpc
{
    [ReflectiveSerialization( Explicit = true )]
    public abstract partial class BaseRpcValue<TValue> : IAfterRegisterRpcs
    {
        #region Public Events
#pragma warning disable 67
        /// <summary>
        /// Event invoked when a request change has been received.
        /// </summary>
        public event EventHandler<RpcValueChangeRequestedEventArgs<TValue>> ChangeRequested;
#pragma warning restore 67

        /// <summary>
        /// Event invoked when the value changes on the <see cref="NetworkMessenger"/>.
        /// </summary>
        public event EventHandler<ValueChangedEventArgs<TValue>> Changed;
        #endregion

        #region Public Properties
        /// <summary>
        /// Sets the value and sends it to all nodes.  This property is also serializable.
        /// </summary>
        [Serialize( Alias = "", InheritMember = true )]
        public TValue Value
        {
            get { return GetValue(); }
            protected set
            {
                // Changed is raised only when the new value differs by Equals; setting an equal
                // value does nothing. The event reports Value read back after SetValue, so a
                // setter that adjusts the value reports what was actually stored.
                TValue oldValue = GetValue();
                if( !Equals( value, oldValue ) )
                {
                    SetValue( value );
                    Changed?.Invoke( this, new ValueChangedEventArgs<TValue>( oldValue, Value ) );
                }
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="accessibility">The accessibility levels for this value.</param>
        /// <param name="immediateLocalUpdate">True to immediately apply the value locally if the owner.
        /// This allows lighter de-serialize operations when passing the RpcValue over the wire.</param>
        protected BaseRpcValue( RpcAccessibility accessibility = RpcAccessibility.All, Boolean immediateLocalUpdate = false )
        {
            Accessibility = accessibility;
            _immediateLocalUpdate = immediateLocalUpdate;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Request change of value.
        /// </summary>
        /// <param name="newValue">value to be requested.</param>
        public void RequestChange( TValue newValue )
        {
            // The local rights check only avoids sending a request that would be refused. The
            // owner checks again in RequestChangeRpc.
            if( !RpcTools.IsLocallyCallable( Accessibility, _manager ) )
                throw new InvalidOperationException( "The local Messenger does not have the right to change this value." );

            //If the value is different from before, invoke the RPC
            if( !Equals( Value, newValue ) )
            {
                // The request goes only to the owner, which checks it and spreads the result. With
                // immediate local update, a non-owner applies the value at once instead of waiting
                // for the owner's reply.
                _requestChangeRpc.Invoke( newValue, RpcReceivers.Owner );

                // If updating immediately, go ahead and do that
                if( _immediateLocalUpdate && !_manager.IsOwner )
                    Value = newValue;
            }
        }

        /// <summary>
        /// Sets the local value to whatever value it is supposed to be.
        /// </summary>
        /// <param name="value">Value to be applied locally.</param>
        public void SetLocalValue( TValue value )
        {
            Value = value;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// RPC to request a change of value.
        /// </summary>
        /// <param name="newValue">The requested value.</param>
        /// <param name="rpcInfo">Extra RPC information.</param>
        [Rpc]
        private void RequestChangeRpc( TValue newValue, RpcInfo rpcInfo )
        {
            // The owner repeats the check because the sender's own check cannot be relied on.
            // Throwing leaves the value unchanged.
            if( !RpcTools.IsCallableBy( rpcInfo.SenderID, Accessibility, _manager ) )
                throw new InvalidOperationException( $"Received change request from '{rpcInfo.SenderID}' but that sender does not have the right to change this value." );

            //Notify anyone who wants to know about a change request.
            if( ChangeRequested != null )
            {
                RpcValueChangeRequestedEventArgs<TValue> e = new RpcValueChangeRequestedEventArgs<TValue>( Value, newValue, rpcInfo );
                ChangeRequested( this, e );
                // Handlers may replace the value or call Reject, which sets it back to the current
                // one. Only a differing value is spread. If it is unchanged and immediate local
                // update is on, the value goes back to the requester alone, which resets any value
                // it had already applied locally.
                newValue = e.NewValue;
            }

            //If the value is different, spread the change.
            if( !Equals( Value, newValue ) )
                _changeValueRpc.Invoke( newValue, default( RpcReceivers ) );
            // Otherwise, if we are supposed to immediately apply the value locally, send an RPC
            // to the requester that will make it set the value locally
            else if( _immediateLocalUpdate == true )
                _changeValueRpc.Invoke( newValue, RpcReceivers.Single( rpcInfo.SenderID ) );
        }

        [Rpc]

        private void ChangeValueRpc( TValue newValue )
        {
            // The Value setter repeats this comparison, so an equal value never reaches SetValue.
            if( !Equals( Value, newValue ) )
                Value = newValue;
        }

        /// <summary>
        /// Directly gets an RpcValue's value.
        /// </summary>
        /// <param name="rpcv">The RpcValue that we're running on</param>
        /// <returns>The RpcValue's value</returns>
        public static implicit operator TValue( BaseRpcValue<TValue> rpcv )
        {
            // A null rpcv throws NullReferenceException.
            return rpcv.Value;
        }
        #endregion

        #region Get/Set
        /// <summary>
        /// Returns the actual value of this object.
        /// </summary>
        protected abstract TValue GetValue();

        /// <summary>
        /// Sets the value of this object.
        /// </summary>
        /// <param name="value">The value to set.</param>
        protected abstract void SetValue( TValue value );
        #endregion

        #region Implementing IAfterRegisterRpcs
        void IAfterRegisterRpcs.AfterRegisterRpcs( RpcReflector rpcReflector )
        {
            // _manager can be set only once; registering a second time throws.
            if( _manager != null )
                throw new InvalidOperationException( "The BaseRpcValue was reflectively-registered twice." );

            _manager = rpcReflector.Manager;
        }
        #endregion
    }
}
