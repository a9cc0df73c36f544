using System;
using System.Collections.Generic;
using Halfling.Serialization;
using Halfling.Serialization.Binary;

namespace Halfling.Network
{
    /// <summary>
    /// A channel wrapper that serializes objects before sending them along the wire and then connstructs
    /// the objects as they are read off the wire.
    /// </summary>
    /// <typeparam name="TObject">The type of objects received by this channel.</typeparam>
    public partial class SerializedChannel<TObject> : IDisposable
    {
        #region Events
        /// <summary>
        /// Event invoked when a message has been received from a remote location.
        /// </summary>
        public event EventHandler<DeserializedMessageReceivedEventArgs<TObject>> MessageReceived;

        /// <summary>
        /// Event invoked when a message is enqueued and ready for dequeue.
        /// </summary>
        public event EventHandler<EventArgs> MessageEnqueued;

        /// <summary>
        /// Event invoked when a message is dequeued.
        /// </summary>
        public event EventHandler<EventArgs> MessageDequeued;

        /// <summary>
        /// Event invoked when the channel is closed.
        /// </summary>
        public event EventHandler<EventArgs> Closed;
        #endregion

        #region Public Properties

        /// <summary>
        /// How many messages are queued for dequeueing.
        /// </summary>
        public Int32 QueuedMessageCount => _receivedMessages.Count;

        /// <summary>
        /// This is false if the channel has been closed.
        /// </summary>
        public Boolean IsOpen => !_closed;

        /// <summary>
        /// Gets the connections of the underlying channel.
        /// </summary>
        public IEnumerable<Connection> Connections => InputChannel.Connections;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="inputChannel">The input channel to build this channel upon.</param>
        /// <param name="serializer">The serializer to use to serialize and deserialize objects.</param>
        public SerializedChannel( IChannel inputChannel, BinarySerializer serializer )
        {
            // Messages kept by handlers, or every message when there are no handlers, wait here
            // until DequeueMessage.
            _receivedMessages = new Queue<DeserializedMessage<TObject>>();

            if( inputChannel == null )
                throw new ArgumentNullException( nameof( inputChannel ) );
            if( serializer == null )
                throw new ArgumentNullException( nameof( serializer ) );

            _serializer = serializer;

            InputChannel = inputChannel;
            // Close removes both subscriptions, so the input channel stops calling into this
            // object once it is closed.
            InputChannel.MessageReceived += OnMessageReceived;
            InputChannel.Closed += OnInputChannelClosed;
        }
        #endregion

        /// <summary>
        /// Closes the channel and frees any resources associated with it.
        /// </summary>
        public void Close()
        {
            // Close may run more than once, for example from Dispose and again from the input
            // channel's Closed event. The flag makes sure Closed is raised only once.
            if( !_closed )
            {
                InputChannel.MessageReceived -= OnMessageReceived;
                InputChannel.Closed -= OnInputChannelClosed;

                //While we don't own the channel, we're done with it, so if someone else needs it, they
                //can pick it up from here.
                InputChannel = null;

                // The flag is set before Closed is raised, so handlers see IsOpen as false and a
                // nested Close does nothing.
                _closed = true;
                Closed?.Invoke( this, EventArgs.Empty );
            }
        }

        /// <summary>
        /// Allows sending a message to a group of connections.
        /// </summary>
        /// <param name="obj">The object to send across the channel.</param>
        /// <param name="mode">The mode to transmit the data.</param>
        /// <param name="streamIndex">The stream to send the data.</param>
        /// <param name="predicate">A filter to determine which connections to send the message
        /// to.  Specify null to send to all connections.</param>
        public void SendMessage( TObject obj, TransmitMode mode = TransmitMode.Reliable, Byte streamIndex = 0, Predicate<MessengerID> predicate = null )
        {
            if( _closed )
                throw new ObjectDisposedException( GetType().Name, "The SerializedChannel has been closed." );

            // The buffer starts empty and the writer fills it. It is released as soon as the send
            // call returns, so the input channel must be finished with it by then.
            MessageData messageData = MessageData.Alloc( 0 );
            _serializer.Write( messageData.GetWriter( true ), obj, typeof( TObject ), WriteFlags.None );
            InputChannel.SendMessage( messageData, mode, streamIndex, predicate );
            messageData.Release();
        }

        /// <summary>
        /// Allows sending a message to a group of connections.
        /// </summary>
        /// <param name="obj">The object to send across the channel.</param>
        /// <param name="connection">The connection to send the message to.</param>
        /// <param name="mode">The mode to transmit the data.</param>
        /// <param name="streamIndex">The stream to send the data.</param>
        public void SendMessageTo( TObject obj, Connection connection, TransmitMode mode = TransmitMode.Reliable, Byte streamIndex = 0 )
        {
            if( _closed )
                throw new ObjectDisposedException( GetType().Name, "The SerializedChannel has been closed." );

            // Same steps as SendMessage, but the message goes to a single connection.
            MessageData messageData = MessageData.Alloc( 0 );
            _serializer.Write( messageData.GetWriter( true ), obj, typeof( TObject ), WriteFlags.None );
            InputChannel.SendMessageTo( messageData, connection, mode, streamIndex );
            messageData.Release();
        }

        /// <summary>
        /// Attempts to dequeue a message.  This will throw an exception if no messages were queued;
        /// check QueuedMessageCount or wait for the MessageEnqueued event to ensure a queued message.
        /// </summary>
        /// <returns>The message that was dequeued.</returns>
        public DeserializedMessage<TObject> DequeueMessage()
        {
            if( _closed )
                throw new ObjectDisposedException( GetType().Name, "The SerializedChannel has been closed." );

            // Queue.Dequeue throws InvalidOperationException when nothing is queued.
            DeserializedMessage<TObject> message = _receivedMessages.Dequeue();
            MessageDequeued?.Invoke( this, EventArgs.Empty );
            return message;
        }

        private void OnMessageReceived( Object sender, MessageReceivedEventArgs e )
        {
            // Every incoming message is deserialized before any handler sees it, even one that
            // will be dropped.
            TObject deserializedMessage = _serializer.Read<TObject>( e.Message.Data.GetReader( true ), ReadFlags.None );
            DeserializedMessage<TObject> message = DeserializedMessage<TObject>.Alloc( deserializedMessage, e.Message.Data, e.Message.SenderID, e.Message.SenderIPEP, e.Message.SourceChannel, e.Message.Mode );

            Boolean enqueue;
            // When handlers exist, their Enqueue answer decides whether the message is queued.
            // With no handlers every message is queued.
            if( MessageReceived != null )
            {
                DeserializedMessageReceivedEventArgs<TObject> response = new DeserializedMessageReceivedEventArgs<TObject>( message, false );
                MessageReceived( this, response );
                enqueue = response.Enqueue;
            }
            else
                enqueue = true;

            if( enqueue == true )
            {
                _receivedMessages.Enqueue( message );
                MessageEnqueued?.Invoke( this, EventArgs.Empty );
            }
            else
                message.Release();
        }

        private void OnInputChannelClosed( Object sender, EventArgs e )
        {
            // Closing the input channel closes this channel too.
            Close();
        }

        void IDisposable.Dispose()
        {
            Close();
        }

        #region Fields
        /// <summary>
        /// The channel this one is built on; null once closed.
        /// </summary>
        public IChannel InputChannel { get; private set; }

        private readonly BinarySerializer _serializer;
        private readonly Queue<DeserializedMessage<TObject>> _receivedMessages;
        private Boolean _closed;
        #endregion
    }
}
