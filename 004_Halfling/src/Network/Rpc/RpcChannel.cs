/*
 * Turns remote procedure calls into a message channel. SendMessage hands MessageData to a reliable
 * or an unreliable RPC invoker, addressed to the other receivers. Incoming calls arrive at
 * ReliableMessageRpc or UnreliableMessageRpc, which wrap the data in a Message, raise
 * MessageReceived and, if allowed, queue the message. DequeueMessage drains that queue. The
 * channel always reports itself open, and closing, per-connection sending, listing connections and
 * getting the ideal message length all throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Halfling.Network.Rpc
{
	public partial class RpcChannel : IChannel
	{
		#region Events

		public event EventHandler<MessageReceivedEventArgs> MessageReceived;
		public event EventHandler<EventArgs> MessageEnqueued;
		public event EventHandler<EventArgs> MessageDequeued;
		public event EventHandler<EventArgs> Closed;

		#endregion

		#region Properties

		public int QueuedMessageCount
		{
			// Counts messages queued by HandleReceivedMessage that DequeueMessage has not yet
			// taken.
			get { return _receivedMessages.Count; }
		}

		public bool IsOpen
		{
			get { return true; }
		}

		IEnumerable<Connection> IChannel.Connections
		{
			get { throw new NotSupportedException("Retrieving the connections of an RpcChannel is not supported."); }
		}

		#endregion

		#region Methods

		void IDisposable.Dispose()
		{
			throw new NotSupportedException("An RpcChannel cannot be closed.");
		}

		void IChannel.Close()
		{
			throw new NotSupportedException("An RpcChannel cannot be closed.");
		}

		public void SendMessage(MessageData data, TransmitMode mode)
		{
			if(data == null)
				throw new ArgumentNullException("data");
			// Any mode other than Unreliable or Reliable throws, so no message is sent.
			switch(mode)
			{
				case TransmitMode.Unreliable:
					_unreliableMessageRpc.Invoke(data, RpcReceivers.Others);
					break;
				case TransmitMode.Reliable:
					_reliableMessageRpc.Invoke(data, RpcReceivers.Others);
					break;
				default:
					throw new NotSupportedException(String.Format("Unknown TransmitMode '{0}'.", mode));
			}
		}

		void IChannel.SendMessage(MessageData data, TransmitMode mode, byte streamIndex, Predicate<MessengerID> connectionFilter)
		{
			// A non-null filter throws because every send goes to all other receivers; streamIndex
			// is ignored.
			if(connectionFilter != null)
				throw new NotSupportedException("The connection filter must be null when sending a message through an RpcChannel.");
			SendMessage(data, mode);
		}

		void IChannel.SendMessageTo(MessageData data, Connection connection, TransmitMode mode, byte streamIndex)
		{
			throw new NotSupportedException("Sending a message through an RpcChannel to a specific connection is not supported.");
		}

		public Message DequeueMessage()
		{
			// Queue.Dequeue throws InvalidOperationException when the queue is empty, so check
			// QueuedMessageCount first; MessageDequeued is raised only after the removal succeeds.
			Message message = _receivedMessages.Dequeue();
			InvokeMessageDequeued();
			return message;
		}

		int IChannel.GetIdealMessageLength(TransmitMode mode)
		{
			throw new NotSupportedException("Getting the ideal message length of an RpcChannel is not supported.");
		}

		private void HandleReceivedMessage(MessageData data, RpcInfo rpcInfo, TransmitMode mode)
		{
			// The using block disposes the message when it ends, so Retain is called before a
			// queued message is enqueued.
			using(Message message = Message.Alloc(data, rpcInfo.SenderID, (IPEndPoint)null, (IChannel)null, mode))
			{
				bool enqueue;
				InvokeMessageReceived(message, out enqueue);
				if(enqueue)
				{
					message.Retain();
					_receivedMessages.Enqueue(message);
					InvokeMessageEnqueued();
				}
			}
		}

		/// <summary>
		/// With no subscribers the message is always queued; otherwise the handlers' final value of
		/// args.Enqueue decides.
		/// </summary>
		protected void InvokeMessageReceived(Message message, out bool enqueue)
		{
			if(MessageReceived != null)
			{
				MessageReceivedEventArgs args = new MessageReceivedEventArgs(message, false);
				MessageReceived(this, args);
				enqueue = args.Enqueue;
			}
			else
				enqueue = true;
		}

		protected void InvokeMessageEnqueued()
		{
			if(MessageEnqueued != null)
				MessageEnqueued(this, EventArgs.Empty);
		}

		protected void InvokeMessageDequeued()
		{
			if(MessageDequeued != null)
				MessageDequeued(this, EventArgs.Empty);
		}

		protected void InvokeClosed()
		{
			if(Closed != null)
				Closed(this, EventArgs.Empty);
		}

		#endregion

		#region Private

		/// <summary>
		/// The two receiving RPCs differ only in the TransmitMode recorded on the message.
		/// </summary>
		private void ReliableMessageRpc(MessageData data, RpcInfo rpcInfo)
		{
			HandleReceivedMessage(data, rpcInfo, TransmitMode.Reliable);
		}

		private void UnreliableMessageRpc(MessageData data, RpcInfo rpcInfo)
		{
			HandleReceivedMessage(data, rpcInfo, TransmitMode.Unreliable);
		}

		#endregion

		#region Fields

		/// <summary>
		/// Messages leave in arrival order: first in, first out.
		/// </summary>
		private readonly Queue<Message> _receivedMessages;
		private RpcActionInvoker<MessageData> _reliableMessageRpc;
		private RpcActionInvoker<MessageData> _unreliableMessageRpc;

		#endregion

		#region Constructors

		public RpcChannel()
		{
			_receivedMessages = new Queue<Message>();
		}

		#endregion
	}
}
