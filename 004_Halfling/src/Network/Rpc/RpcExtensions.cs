namespace Halfling.Network.Rpc
{
    /// <summary>
    /// Shorthands for <see cref="RpcReceivers"/>.
    /// </summary>
    public static class RpcExtensions
    {
        /// <summary>
        /// Receivers naming only <paramref name="messengerID"/>.
        /// </summary>
        public static RpcReceivers Single(this MessengerID messengerID) => RpcReceivers.Single(messengerID);
    }
}
