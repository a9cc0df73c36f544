using System;

namespace Halfling.Network
{
    /// <summary>
    /// Raised when a connection has closed.
    /// </summary>
    /// <typeparam name="TConnection">The kind of connection.</typeparam>
    public class ConnectionClosedEventArgs<TConnection> : EventArgs where TConnection : Connection
    {
        public ConnectionClosedEventArgs(TConnection connection, DisconnectionCause cause, Message? message)
        {
            Connection = connection;
            Cause = cause;
            Message = message;
        }

        /// <summary>
        /// The connection that closed.
        /// </summary>
        public TConnection Connection { get; }

        /// <summary>
        /// Why it closed.
        /// </summary>
        public DisconnectionCause Cause { get; }

        /// <summary>
        /// The message the other side closed the connection with (<see cref="DisconnectionCause.MessageSent"/>),
        /// else null. Valid only while the handlers run.
        /// </summary>
        public Message? Message { get; }
    }
}
