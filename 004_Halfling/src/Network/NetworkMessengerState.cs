namespace Halfling.Network
{
    /// <summary>
    /// The life of a <see cref="NetworkMessenger"/>.
    /// </summary>
    public enum NetworkMessengerState
    {
        /// <summary>Sending and receiving.</summary>
        Running,

        /// <summary>Closing its connections; keep calling SendReceiveMessages until the state changes.</summary>
        ShuttingDown,

        /// <summary>Closed; the socket is closed.</summary>
        Shutdown,
    }
}
