/*
 * Holds a networked collection's shared state: the wrapped collection, its access rule, its
 * manager, and invoker pairs for add, remove and clear. Each pair has a request RPC and an
 * applying RPC.
 */
namespace Halfling.Network.Rpc
{
    public partial class RpcCollectionWrapper<TItem, TCollection>
    {
        /// <summary>
        /// The wrapped collection.
        /// </summary>
        public TCollection BackingCollection { get; }

        /// <summary>
        /// Who may change the collection.
        /// </summary>
        public RpcAccessibility Accessibility { get; }

        private RpcManager _manager;

        /// <summary>
        /// Each attribute names the registered RPC whose invoker fills the field below it.
        /// </summary>
        [RpcInvoker( "RequestAddRpc" )]
        private RpcActionInvoker<TItem> _requestAddRpc;
        [RpcInvoker( "AddItemRpc" )]
        private RpcActionInvoker<TItem> _addItemRpc;
        [RpcInvoker( "RequestRemoveRpc" )]
        private RpcActionInvoker<TItem> _requestRemoveRpc;
        [RpcInvoker( "RemoveItemRpc" )]
        private RpcActionInvoker<TItem> _removeItemRpc;
        [RpcInvoker( "RequestClearRpc" )]
        private RpcActionInvoker _requestClearRpc;
        [RpcInvoker( "ClearRpc" )]
        private RpcActionInvoker _clearRpc;
    }
}
