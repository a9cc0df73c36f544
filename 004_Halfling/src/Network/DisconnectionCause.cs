namespace Halfling.Network
{
    /// <summary>
    /// Why a connection closed.
    /// </summary>
    public enum DisconnectionCause
    {
        /// <summary>One side closed it without a message.</summary>
        Deliberate,

        /// <summary>The other side closed it with a message.</summary>
        MessageSent,

        /// <summary>The other side stopped answering.</summary>
        ConnectionFailure,
    }
}
