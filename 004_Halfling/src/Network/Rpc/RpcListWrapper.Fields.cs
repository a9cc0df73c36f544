/*
 * Adds index-based invoker pairs to the list wrapper: a request RPC and an applying RPC each, for
 * inserting at and removing at an index. The index is always the first argument.
 */
using System;

namespace Halfling.Network.Rpc
{
    public partial class RpcListWrapper<TItem, TList>
    {
        [RpcInvoker( "RequestInsertRpc" )]
        private RpcActionInvoker<Int32, TItem> _requestInsertRpc;
        [RpcInvoker( "InsertItemRpc" )]
        private RpcActionInvoker<Int32, TItem> _insertItemRpc;
        [RpcInvoker( "RequestRemoveAtRpc" )]
        private RpcActionInvoker<Int32> _requestRemoveAtRpc;
        [RpcInvoker( "RemoveItemAtRpc" )]
        private RpcActionInvoker<Int32> _removeItemAtRpc;
    }
}
