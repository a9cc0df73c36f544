namespace Halfling.Network
{
    /// <summary>
    /// How a connection request ended.
    /// </summary>
    public enum ConnectionResponse
    {
        /// <summary>The other side accepted; the connection is open.</summary>
        Accepted,

        /// <summary>The other side denied, perhaps with a message.</summary>
        Denied,

        /// <summary>No answer came in time.</summary>
        TimedOut,

        /// <summary>The request was cancelled here.</summary>
        Canceled,

        /// <summary>Same as <see cref="Accepted"/>.</summary>
        Succeeded = Accepted,

        /// <summary>Same as <see cref="Canceled"/>.</summary>
        Cancelled = Canceled,
    }
}
