namespace Halfling.Network.Rpc
{
    /// <summary>
    /// Who may call an RPC on a messenger.
    /// </summary>
    public enum RpcAccessibility
    {
        /// <summary>Anyone.</summary>
        All,

        /// <summary>Anyone; clients are expected to call it.</summary>
        AllowFromClient,

        /// <summary>Only the host (see <see cref="RpcTools"/>).</summary>
        AllowFromHost,

        /// <summary>As <see cref="AllowFromHost"/>.</summary>
        FromHostOnly,
    }
}
