using System;
using System.Collections;
using System.Collections.Generic;

namespace Halfling.Network
{
    /// <summary>
    /// The open connections of a <see cref="NetworkMessenger"/>.
    /// </summary>
    public class RemoteConnectionCollection : IEnumerable<RemoteConnection>
    {
        private readonly List<RemoteConnection> _connections = new List<RemoteConnection>();

        internal RemoteConnectionCollection()
        {
        }

        /// <summary>
        /// Raised when a connection has closed, after it left the collection.
        /// </summary>
        public event EventHandler<ConnectionClosedEventArgs<RemoteConnection>>? ConnectionClosed;

        /// <summary>
        /// The number of open connections.
        /// </summary>
        public int ConnectionCount => _connections.Count;

        public IEnumerator<RemoteConnection> GetEnumerator() => _connections.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void Add(RemoteConnection connection)
        {
            _connections.Add(connection);
        }

        internal void Remove(RemoteConnection connection, DisconnectionCause cause, Message? message)
        {
            if(_connections.Remove(connection))
                ConnectionClosed?.Invoke(this, new ConnectionClosedEventArgs<RemoteConnection>(connection, cause, message));
        }

        internal RemoteConnection[] ToArray() => _connections.ToArray();
    }
}
