/*
 * Declares the invoker signatures that RpcManager.RegisterRpc returns, one per handler arity: the
 * arguments first, then the receivers. Calling one writes the receivers, the RPC's name or hash
 * and the arguments into a single message. It also runs the handler locally when the receivers
 * include the caller. An omitted receivers argument is the default value of RpcReceivers.
 */
namespace Halfling.Network.Rpc
{
    /// <summary>
    /// Calls a registered RPC on the receivers given (all, by default).
    /// </summary>
    public delegate void RpcActionInvoker(RpcReceivers receivers = default);
    /// <summary>
    /// The receivers stay last so that RpcManager.DynamicInvokeActionFor can append them after the
    /// run-time arguments and call the invoker with DynamicInvoke.
    /// </summary>
    public delegate void RpcActionInvoker<T1>(T1 arg1, RpcReceivers receivers = default);
    public delegate void RpcActionInvoker<T1, T2>(T1 arg1, T2 arg2, RpcReceivers receivers = default);
    public delegate void RpcActionInvoker<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3, RpcReceivers receivers = default);
    public delegate void RpcActionInvoker<T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, RpcReceivers receivers = default);
    public delegate void RpcActionInvoker<T1, T2, T3, T4, T5>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, RpcReceivers receivers = default);
    public delegate void RpcActionInvoker<T1, T2, T3, T4, T5, T6>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, RpcReceivers receivers = default);
    public delegate void RpcActionInvoker<T1, T2, T3, T4, T5, T6, T7>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, RpcReceivers receivers = default);
    public delegate void RpcActionInvoker<T1, T2, T3, T4, T5, T6, T7, T8>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, RpcReceivers receivers = default);
    public delegate void RpcActionInvoker<T1, T2, T3, T4, T5, T6, T7, T8, T9>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, T9 arg9, RpcReceivers receivers = default);
    public delegate void RpcActionInvoker<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5, T6 arg6, T7 arg7, T8 arg8, T9 arg9, T10 arg10, RpcReceivers receivers = default);
}
