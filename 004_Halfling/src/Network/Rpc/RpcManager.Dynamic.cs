using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Halfling.Network.Rpc
{
    public partial class RpcManager
    {
        /// <summary>
        /// Calls the RPC registered as <paramref name="name"/> on the other messengers, with arguments
        /// known only at run time (they must match the RPC's parameter types).
        /// </summary>
        public void DynamicInvokeAction(string name, params object[] args)
        {
            DynamicInvokeActionFor(name, RpcReceivers.Others, args);
        }

        /// <summary>
        /// Calls the RPC registered as <paramref name="name"/> on <paramref name="receivers"/>, with
        /// arguments known only at run time (they must match the RPC's parameter types).
        /// </summary>
        public void DynamicInvokeActionFor(string name, RpcReceivers receivers, params object[] args)
        {
            // The invoker takes the arguments, then the receivers.
            var invoker = GetRpcInvoker(name);
            try
            {
                invoker.DynamicInvoke((args ?? Array.Empty<object>()).Append(receivers).ToArray());
            }
            catch(TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        /// <summary>
        /// Calls the RPC registered as <paramref name="name"/> on the other messengers and gives the
        /// value of the first to answer.
        /// </summary>
        public Task<object> DynamicInvokeFunc(string name, params object[] args)
        {
            return DynamicInvokeFuncFor(name, RpcReceivers.Others, args);
        }

        /// <summary>
        /// Calls the RPC registered as <paramref name="name"/> on <paramref name="receivers"/> and gives
        /// the value of the first to answer. Only RPCs that return a value can be called so; this
        /// manager registers RPCs without one (RpcAction, Action), so none is found.
        /// </summary>
        public Task<object> DynamicInvokeFuncFor(string name, RpcReceivers receivers, params object[] args)
        {
            if(!_rpcsByName.ContainsKey(name))
                throw new KeyNotFoundException($"No RPC named '{name}' is registered.");
            throw new InvalidOperationException($"The RPC '{name}' returns no value.");
        }
    }
}
