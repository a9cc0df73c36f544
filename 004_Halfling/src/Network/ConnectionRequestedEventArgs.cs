using System;

namespace Halfling.Network
{
    /// <summary>
    /// Raised when another messenger asks to connect. A handler calls <see cref="Accept"/> or one of the
    /// <see cref="Deny()"/> overloads, during the event or later; with no handler the request is denied.
    /// </summary>
    public class ConnectionRequestedEventArgs : EventArgs
    {
        private readonly Action<ConnectionRequestedEventArgs, MessageData?> _decide;

        internal ConnectionRequestedEventArgs(Message message, RemoteConnection connection, Action<ConnectionRequestedEventArgs, MessageData?> decide)
        {
            Message = message;
            Connection = connection;
            _decide = decide;
        }

        /// <summary>
        /// The request: the data the other side sent with it, its ID and address.
        /// </summary>
        public Message Message { get; }

        /// <summary>
        /// The connection that opens if the request is accepted.
        /// </summary>
        public RemoteConnection Connection { get; }

        /// <summary>
        /// True once the request has been accepted or denied.
        /// </summary>
        public bool IsDecided { get; private set; }

        /// <summary>
        /// Opens the connection and tells the other side.
        /// </summary>
        public void Accept() => Decide(null, true);

        /// <summary>
        /// Tells the other side that it may not connect, with an empty message.
        /// </summary>
        public void Deny() => Deny(null);

        /// <summary>
        /// Tells the other side that it may not connect, with <paramref name="message"/> (copied; null for an
        /// empty one).
        /// </summary>
        public void Deny(MessageData? message) => Decide(message, false);

        private void Decide(MessageData? message, bool accept)
        {
            if(IsDecided)
                throw new InvalidOperationException("The connection request was already accepted or denied.");
            IsDecided = true;
            _decide(this, accept ? null : message ?? s_emptyDeny);
        }

        private static readonly MessageData s_emptyDeny = MessageData.Alloc(0);
    }
}
