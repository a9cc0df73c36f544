namespace Halfling.Network.Rpc
{
    /// <summary>
    /// The rules of <see cref="RpcAccessibility"/>. The "host" is the owner of an RpcManager: its OwnerID, or the
    /// server when it has none (a client only hears from the server, so it takes calls to be the server's).
    /// </summary>
    public static class RpcTools
    {
        /// <summary>
        /// Whether the messenger <paramref name="senderID"/> may call an RPC with <paramref name="accessibility"/>
        /// of <paramref name="manager"/>.
        /// </summary>
        public static bool IsCallableBy(MessengerID senderID, RpcAccessibility accessibility, RpcManager manager)
        {
            if(accessibility == RpcAccessibility.All || accessibility == RpcAccessibility.AllowFromClient)
                return true;
            if(manager.OwnerID.HasValue)
                return senderID == manager.OwnerID.Value;
            return !manager.IsServer || senderID == manager.Messenger?.UniqueID;
        }

        /// <summary>
        /// Whether the local messenger may call an RPC with <paramref name="accessibility"/> of
        /// <paramref name="manager"/>.
        /// </summary>
        public static bool IsLocallyCallable(RpcAccessibility accessibility, RpcManager manager)
        {
            return accessibility == RpcAccessibility.All || accessibility == RpcAccessibility.AllowFromClient || manager.IsOwner;
        }
    }
}
