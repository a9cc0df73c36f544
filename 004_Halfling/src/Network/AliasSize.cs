namespace Halfling.Network
{
    /// <summary>
    /// How an RpcManager names an RPC in its messages.
    /// </summary>
    public enum AliasSize
    {
        /// <summary>By its full name.</summary>
        None,

        /// <summary>By a 32-bit hash of its name.</summary>
        Default,

        /// <summary>As <see cref="Default"/>.</summary>
        Bits,

        /// <summary>As <see cref="Default"/>.</summary>
        Bits8,

        /// <summary>As <see cref="Default"/>.</summary>
        Bits16,
    }
}
