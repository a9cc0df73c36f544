/*
 * Declares the handler signatures for RPCs with zero to ten arguments. RpcManager.RegisterRpc
 * accepts any of them and, on receipt, calls it with the arguments read in order by the
 * serializer, then an RpcInfo with the sender and the transmit mode. When the caller is itself a
 * receiver, the invoker calls the handler with the caller's own argument values and the local
 * messenger as sender.
 */
namespace Halfling.Network.Rpc
{
    /// <summary>
    /// Handles an RPC call: its arguments and who sent it.
    /// </summary>
    public delegate void RpcAction(RpcInfo info);
    /// <summary>
    /// Each overload adds one argument ahead of the RpcInfo, which stays last in every signature.
    /// </summary>
    public delegate void RpcAction<T1>(T1 arg1, RpcInfo info);
    public delegate void RpcAction<T1, T2>(T1 arg1, T2 arg2, RpcInfo info);
    public delegate void RpcAction<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3, RpcInfo info);
    public delegate void RpcAction<T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, RpcInfo info);
    public delegate void RpcAction<T1, T2, T3, T4, T5>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, RpcInfo info);
    public delegate void RpcAction<T1, T2, T3, T4, T5, T6>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, RpcInfo info);
    public delegate void RpcAction<T1, T2, T3, T4, T5, T6, T7>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, RpcInfo info);
    public delegate void RpcAction<T1, T2, T3, T4, T5, T6, T7, T8>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, RpcInfo info);
    public delegate void RpcAction<T1, T2, T3, T4, T5, T6, T7, T8, T9>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, T9 arg9, RpcInfo info);
    public delegate void RpcAction<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, T9 arg9, T10 arg10, RpcInfo info);
}
