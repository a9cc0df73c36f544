using Halfling.Network;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Game.Multiplayer
{
	/// <summary>
	/// The connections to the other players of one game. A connection leaves the set when it
	/// closes; <see cref="Multicaster"/> sends to and receives from every connection still in it,
	/// and stays open while the set is used, even with no connection (a host waiting for players).
	/// </summary>
	internal class ConnectionSet<T> : IEnumerable<T> where T : Connection
	{
		readonly List<T> _connections = new List<T>();
		readonly SetChannel _multicaster;

		public ConnectionSet(IEnumerable<T> connections)
		{
			_multicaster = new SetChannel(this);
			foreach (var connection in connections)
			{
				Add(connection);
			}
		}

		/// <summary>
		/// Adds an open connection (a player who joined); a closed one, or a second one to the same
		/// messenger, is left out.
		/// </summary>
		public void Add(T connection)
		{
			if (!connection.IsOpen || Contains(connection.TargetID))
			{
				return;
			}
			_connections.Add(connection);
			connection.Closed += OnConnectionClosed;
			connection.MessageReceived += _multicaster.OnMessageReceived;
		}

		/// <summary>
		/// Raised when a connection of the set has closed, after it left the set.
		/// </summary>
		public event EventHandler<ConnectionClosedEventArgs<T>> ConnectionRemoved;

		/// <summary>
		/// The channel over all connections of the set.
		/// </summary>
		public IChannel Multicaster => _multicaster;

		public int Count => _connections.Count;

		public bool Contains(MessengerID id) => _connections.Any(c => c.TargetID == id);

		/// <summary>
		/// Closes the connection to <paramref name="id"/>, if the set has it, telling the other
		/// side with <paramref name="message"/>.
		/// </summary>
		public void CloseConnection(MessengerID id, MessageData message)
		{
			var connection = _connections.FirstOrDefault(c => c.TargetID == id);
			connection?.Close(message);
		}

		/// <summary>
		/// Closes every connection of the set, telling each other side with <paramref name="message"/>.
		/// </summary>
		public void CloseAllConnections(MessageData message)
		{
			foreach (var connection in _connections.ToArray())
			{
				connection.Close(message);
			}
		}

		public IEnumerator<T> GetEnumerator() => _connections.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		void OnConnectionClosed(object sender, ConnectionClosedEventArgs<Connection> e)
		{
			var connection = (T)e.Connection;
			if (!_connections.Remove(connection))
			{
				return;
			}
			connection.Closed -= OnConnectionClosed;
			connection.MessageReceived -= _multicaster.OnMessageReceived;
			ConnectionRemoved?.Invoke(this, new ConnectionClosedEventArgs<T>(connection, e.Cause, e.Message));
		}

		/// <summary>
		/// The channel over the connections of one set. It stays open until it is closed.
		/// </summary>
		sealed class SetChannel : IChannel
		{
			readonly ConnectionSet<T> _set;
			readonly Queue<Message> _receivedMessages = new Queue<Message>();
			bool _closed;

			public SetChannel(ConnectionSet<T> set)
			{
				_set = set;
			}

			public event EventHandler<MessageReceivedEventArgs> MessageReceived;
			public event EventHandler<EventArgs> MessageEnqueued;
			public event EventHandler<EventArgs> MessageDequeued;
			public event EventHandler<EventArgs> Closed;

			public int QueuedMessageCount => _receivedMessages.Count;

			public bool IsOpen => !_closed;

			public IEnumerable<Connection> Connections => _set._connections;

			/// <summary>
			/// Closes every connection of the set.
			/// </summary>
			public void Close()
			{
				foreach (var connection in _set._connections.ToArray())
				{
					connection.Close();
				}
				OnAllClosed();
			}

			void IDisposable.Dispose() => Close();

			public void SendMessage(MessageData data, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, Predicate<MessengerID> forwardFilter = null)
			{
				foreach (var connection in _set._connections.ToArray())
				{
					if (forwardFilter == null || forwardFilter(connection.TargetID))
					{
						connection.SendMessage(data, mode, streamIndex);
					}
				}
			}

			public void SendMessageTo(MessageData data, Connection connection, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0)
			{
				if (!(connection is T member) || !_set._connections.Contains(member))
				{
					throw new ArgumentException("The connection is not in this set.", nameof(connection));
				}
				member.SendMessage(data, mode, streamIndex);
			}

			public Message DequeueMessage()
			{
				var message = _receivedMessages.Dequeue();
				MessageDequeued?.Invoke(this, EventArgs.Empty);
				return message;
			}

			/// <summary>
			/// The smallest ideal length among the connections, so a message fits each of them.
			/// </summary>
			public int GetIdealMessageLength(TransmitMode mode)
			{
				int length = int.MaxValue;
				foreach (var connection in _set._connections)
				{
					length = Math.Min(length, connection.GetIdealMessageLength(mode));
				}
				return length;
			}

			public void OnMessageReceived(object sender, MessageReceivedEventArgs e)
			{
				var handler = MessageReceived;
				if (handler == null)
				{
					return;
				}
				var args = new MessageReceivedEventArgs(e.Message, false);
				handler(this, args);
				if (args.Enqueue)
				{
					e.Message.Retain();
					_receivedMessages.Enqueue(e.Message);
					MessageEnqueued?.Invoke(this, EventArgs.Empty);
				}
			}

			public void OnAllClosed()
			{
				if (_closed)
				{
					return;
				}
				_closed = true;
				while (_receivedMessages.Count > 0)
				{
					_receivedMessages.Dequeue().Release();
				}
				Closed?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}
