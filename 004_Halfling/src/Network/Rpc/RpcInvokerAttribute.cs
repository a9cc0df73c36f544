using System;

namespace Halfling.Network.Rpc
{
    /// <summary>
    /// Allows you to explicitly give a name to an RPC.  Useful for when you have the same
    /// RPC name in two disjoint classes and you don't want them to collide with each other
    /// when registering.
    /// </summary>
    [AttributeUsage( AttributeTargets.Property | AttributeTargets.Field )]
    public partial class RpcInvokerAttribute : Attribute
    {
        public RpcInvokerAttribute( String rpcName )
        {
            // This name is used at registration instead of the member's own name, so equal names
            // in two classes do not collide.
            RpcName = rpcName;
        }

        /// <summary>
        /// The name of the RPC the member invokes.
        /// </summary>
        public String RpcName { get; }
    }
}
