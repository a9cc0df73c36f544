namespace Halfling.Network
{
    /// <summary>
    /// The outcome of <see cref="NetworkMessenger.ConnectTo(System.Net.IPEndPoint, MessageData)"/>.
    /// </summary>
    public sealed class ConnectionResult
    {
        public ConnectionResult(ConnectionResponse response, RemoteConnection? connection, Message? message)
        {
            Response = response;
            Connection = connection;
            Message = message;
        }

        /// <summary>
        /// How the request ended.
        /// </summary>
        public ConnectionResponse Response { get; }

        /// <summary>
        /// The new connection when accepted, else null.
        /// </summary>
        public RemoteConnection? Connection { get; }

        /// <summary>
        /// The message the request was denied with (possibly empty) when denied, else null.
        /// </summary>
        public Message? Message { get; }
    }
}
