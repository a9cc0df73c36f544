/*
 * Holds the shared state of a networked value: who may change it, whether a local update applies
 * at once, its manager, and two invoker fields, each tagged with an RPC name.
 */
using System;

namespace Halfling.Network.Rpc
{
    public abstract partial class BaseRpcValue<TValue>
    {
        /// <summary>
        /// Who may change the value.
        /// </summary>
        public RpcAccessibility Accessibility { get; }

        private readonly Boolean _immediateLocalUpdate;
        private RpcManager _manager;

        [RpcInvoker( "RequestChangeRpc" )]
        private RpcActionInvoker<TValue> _requestChangeRpc;
        [RpcInvoker( "ChangeValueRpc" )]
        private RpcActionInvoker<TValue> _changeValueRpc;
    }
}
