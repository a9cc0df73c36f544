namespace Halfling.Network.Rpc
{
    /// <summary>
    /// Used for explaining certain conditions of the RPC.
    /// </summary>
    public partial class RpcInfo
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="senderID">The ID of the <see cref="NetworkMessenger"/> who sent the RPC.</param>
        /// <param name="mode">The transmit mode of the RPC.</param>
        public RpcInfo( MessengerID senderID, TransmitMode mode )
        {
            // SenderID is the ID the accessibility checks compare against.
            SenderID = senderID;
            Mode = mode;
        }

        /// <summary>
        /// The ID of the messenger that made the call.
        /// </summary>
        public MessengerID SenderID { get; }

        /// <summary>
        /// The transmit mode of the RPC.
        /// </summary>
        public TransmitMode Mode { get; }
    }
}
