using System;

namespace Halfling.Network.Rpc
{
    public partial class RpcValueChangeRequestedEventArgs<TValue> : EventArgs
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="currentValue">The rpc value's current value.</param>
        /// <param name="newValue">The new value to set that was received from an RPC request.</param>
        /// <param name="rpcInfo">Extra RPC information.</param>
        public RpcValueChangeRequestedEventArgs( TValue currentValue, TValue newValue, RpcInfo rpcInfo )
        {
            // Reject and the handlers rely on RpcInfo, so it cannot be null. The collection event
            // args do not check it.
            if( rpcInfo == null )
                throw new ArgumentNullException( nameof( rpcInfo ) );

            CurrentValue = currentValue;
            NewValue = newValue;
            RpcInfo = rpcInfo;
        }

        /// <summary>
        /// Sets the new value to the current value, allows the caller to reject the value change request.
        /// </summary>
        public void Reject()
        {
            // Making NewValue equal CurrentValue makes the owner see no change, so nothing is
            // spread to all nodes.
            NewValue = CurrentValue;
        }
    }

    public partial class RpcCollectionChangeRequestedEventArgs<TItem> : EventArgs
    {
        public RpcCollectionChangeRequestedEventArgs( TItem item, RpcInfo rpcInfo, Boolean defaultAcceptRequest = true )
        {
            Item = item;
            // When defaultAcceptRequest is left true, the request goes ahead unless a handler sets
            // AcceptRequest to false.
            AcceptRequest = defaultAcceptRequest;
            RpcInfo = rpcInfo;
        }
    }

    public partial class RpcIndexedCollectionChangeRequestedEventArgs<TItem> : RpcCollectionChangeRequestedEventArgs<TItem>
    {
        public RpcIndexedCollectionChangeRequestedEventArgs( TItem item, RpcInfo info, Int32 index, Boolean defaultAcceptRequest = true )
            : base( item, info, defaultAcceptRequest )
        {
            // Handlers may change Index. The list wrapper checks its bounds only after they
            // return.
            Index = index;
        }
    }
}
