using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Halfling.Network
{
    /// <summary>
    /// Allows a single channel to be split into multiple sub-channels, each identified by a unique ID.
    /// </summary>
    /// <typeparam name="TIdentifier">The type used to uniquely identity each SplitChannel.</typeparam>
    public abstract class ChannelSplitter<TIdentifier> : IEnumerable<SplitChannel<TIdentifier>>, IDisposable
    {
        #region Inner Types

        /// <summary>
        /// The main implementation of a SplitChannel.
        /// </summary>
        private class InternalSplitChannel : SplitChannel<TIdentifier>
        {
            private readonly ChannelSplitter<TIdentifier> _splitter;

            private readonly Queue<Message> _receivedMessages = new Queue<Message>();

            public InternalSplitChannel(ChannelSplitter<TIdentifier> splitter, TIdentifier id)
            : base(id)
            {
                _splitter = splitter;
            }

        #region SplitChannel Implementation

            /// <inheritdoc/>
            public override int QueuedMessageCount => _receivedMessages.Count;

            /// <inheritdoc/>
            public override bool IsOpen
            {
                get
                {
                    // Open only while this exact instance is registered; after Close, a new
                    // channel reusing the same ID does not make this one report open.
                    lock(_splitter._channels)
                        return _splitter.IsChannelOpen(UniqueID) && _splitter[UniqueID] == this;
                }
            }

            /// <inheritdoc/>
            public override IEnumerable<Connection> Connections => _splitter._baseChannel.Connections;

            /// <inheritdoc/>
            public override void Close()
            {
                // Removing the entry before InvokeClosed means Closed handlers already see IsOpen
                // as false. The nested lock in IsOpen is taken again by the same thread, which
                // Monitor allows.
                lock(_splitter._channels)
                    if(IsOpen)
                    {
                        _splitter._channels.Remove(UniqueID);
                        InvokeClosed();
                    }
            }

            /// <inheritdoc/>
            public override void SendMessage(MessageData data, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, Predicate<MessengerID> connectionFilter = null)
            {
                if(!IsOpen)
                    throw new ObjectDisposedException(GetType().Name, "The SplitChannel is closed.");
                if(data == null)
                    throw new ArgumentNullException(nameof(data));

                // WriteIdentifier may change streamIndex, so the adjusted value, not the caller's,
                // goes to the base channel. baseData is disposed once the send call returns.
                using var baseData = GetBaseChannelData(data, ref streamIndex);
                _splitter._baseChannel.SendMessage(baseData, mode, streamIndex, connectionFilter);
            }

            /// <inheritdoc/>
            public override void SendMessageTo(MessageData data, Connection connection, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0)
            {
                if(!IsOpen)
                    throw new ObjectDisposedException(GetType().Name, "The SplitChannel is closed.");
                if(data == null)
                    throw new ArgumentNullException(nameof(data));

                using var baseData = GetBaseChannelData(data, ref streamIndex);
                _splitter._baseChannel.SendMessageTo(baseData, connection, mode, streamIndex);
            }

            /// <inheritdoc/>
            public override Message DequeueMessage()
            {
                if(!IsOpen) throw new ObjectDisposedException(GetType().Name, "The SplitChannel is closed.");
                // Callers should check QueuedMessageCount first; an empty queue throws rather than
                // returning null.
                if(_receivedMessages.Count == 0)
                    throw new InvalidOperationException("There are no queued messages to receive.");

                var result = _receivedMessages.Dequeue();
                InvokeMessageDequeued();
                return result;
            }

            /// <inheritdoc/>
            public override int GetIdealMessageLength(TransmitMode mode)
            {
                // Each message carries the identifier prefix, so the room left for user data
                // shrinks by its size; e.g. a base ideal of 1024 with a 2-byte identifier leaves
                // 1022.
                return _splitter._baseChannel.GetIdealMessageLength(mode) - _splitter.GetIdentifierSize();
            }

        #endregion
        #region Split Channel Management

            /// <summary>
            /// Invoked by the parent ChannelSplitter to provide a newly received message to this channel.
            /// </summary>
            public void ReceiveMessage(Message message)
            {
                // Event handlers decide whether the message is queued; if not, it is not retained
                // here.
                InvokeMessageReceived(message, out bool enqueue);
                if(enqueue)
                {
                    // The caller releases its reference as soon as ReceiveMessage returns, so this
                    // Retain is what keeps a queued message alive until it is dequeued.
                    message.Retain();
                    _receivedMessages.Enqueue(message);
                    InvokeMessageEnqueued();
                }
            }

            private MessageData GetBaseChannelData(MessageData userData, ref byte streamIndex)
            {
                // Copies the payload from offset 0 up to Length, whatever the stream's current
                // position.
                var userStream = userData.GetStream(true);
                var baseData = MessageData.Alloc(0);

                var writer = baseData.GetWriter(true);
                // The identifier goes first so the receiving splitter's ReadIdentifier finds it at
                // the front.
                _splitter.WriteIdentifier(writer, UniqueID, ref streamIndex);
                writer.Write(userStream.GetBuffer(), 0, (int)userStream.Length);
                return baseData;
            }

        #endregion
        }

        #endregion

        #region Events

        /// <summary>
        /// Invoked when the ChannelSplitter is closed.
        /// </summary>
        public event EventHandler<EventArgs>? Closed;

        #endregion

        #region Fields

        private readonly IChannel _baseChannel;
        private readonly Dictionary<TIdentifier, InternalSplitChannel> _channels = new Dictionary<TIdentifier, InternalSplitChannel>();
        private bool _closed;

        #endregion

        #region Properties

        /// <summary>
        /// The number of channels that are currently open.<para/>
        /// WARNING: This value cannot be retrieved in a thread-safe way.
        /// </summary>
        public int ChannelCount => _channels.Count;

        /// <summary>
        /// Gets the SplitChannel with the specified ID. If there is no open channel with this ID, an exception will be raised.<para/>
        /// WARNING: This indexer cannot be accessed in a thread-safe way.
        /// </summary>
        /// <param name="id">The channel ID to get.</param>
        /// <returns>A SplitChannel.</returns>
        public SplitChannel<TIdentifier> this[TIdentifier id]
        {
            get
            {
                lock(_channels)
                    return _channels[id];
            }
        }

        /// <summary>
        /// Determines if this ChannelSplitter is open and can communicate.
        /// </summary>
        public bool IsOpen => !_closed;

        /// <summary>
        /// When true, an exception will be thrown when a message is received for a channel ID that is not open.
        /// Default is true.
        /// </summary>
        public bool ThrowIfChannelNotOpen { get; set; }=true;

        #endregion


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="baseChannel">The channel to use as the basis for all communication.</param>
        /// <param name="initialChannels">The initial number of sub-channels to open.</param>
        protected ChannelSplitter(IChannel baseChannel, int initialChannels=0)
        {
            if(baseChannel==null)
                throw new ArgumentNullException(nameof(baseChannel));

            _baseChannel=baseChannel;
            _baseChannel.MessageReceived+=OnMessageReceived;
            _baseChannel.Closed+=OnBaseChannelClosed;

            // GetNextChannelID is called here, before a derived constructor body has run, so it
            // must not depend on state set there. Zero or negative opens nothing.
            for(int i=0; i<initialChannels; i++)
                OpenChannel();
        }

        void IDisposable.Dispose() => Close();

        /// <summary>
        /// Closes and disposes this ChannelSplitter.
        /// </summary>
        public void Close()
        {
            // Unsubscribing first stops further messages from being routed while sub-channels
            // close.
            _baseChannel.MessageReceived-=OnMessageReceived;
            _baseChannel.Closed-=OnBaseChannelClosed;
            CloseAllChannels();

            // _closed is set only after CloseAllChannels, which throws once closed, so a second
            // Close throws ObjectDisposedException.
            _closed=true;
            Closed?.Invoke(this, EventArgs.Empty);
        }

    #region Channel Management

        /// <summary>
        /// Opens a new sub-channel.<para/>
        /// WARNING: This method is not thread-safe.
        /// </summary>
        public SplitChannel<TIdentifier> OpenChannel()
        {
            // The lock is held from choosing the ID until it is added, so callers that also lock
            // cannot claim the same ID in between.
            lock(_channels)
                return OpenChannel(GetAvailableChannelID());
        }

        /// <summary>
        /// Opens a new sub-channel with a particular ID.<para/>
        /// WARNING: This method is not thread-safe.
        /// </summary>
        /// <param name="id">The ID of the sub-channel to open.</param>
        public SplitChannel<TIdentifier> OpenChannel(TIdentifier id)
        {
            if(_closed)
                throw new ObjectDisposedException(GetType().Name, "The ChannelSplitter is not open.");
            if(IsChannelOpen(id))
                throw new InvalidOperationException($"The SplitChannel {id} is already open.");

            var channel = new InternalSplitChannel(this, id);
            lock(_channels)
                _channels.Add(id, channel);
            return channel;
        }

        /// <summary>
        /// Closes a sub-channel.<para/>
        /// WARNING: This method is not thread-safe.
        /// </summary>
        /// <param name="id">The ID of the sub-channel to close.</param>
        public void CloseChannel(TIdentifier id)
        {
            if(_closed)
                throw new ObjectDisposedException(GetType().Name, "The ChannelSplitter is not open.");
            if(!IsChannelOpen(id))
                throw new InvalidOperationException($"The SplitChannel {id} is not open.");

            lock(_channels)
                _channels[id].Close();
        }

        /// <summary>
        /// Closes all sub-channels.<para/>
        /// WARNING: This method is not thread-safe.
        /// </summary>
        public void CloseAllChannels()
        {
            if(_closed)
                throw new ObjectDisposedException(GetType().Name, "The ChannelSplitter is not open.");

            // Each Close removes its own entry, so taking First() repeatedly empties the
            // dictionary; a foreach would fail because Close modifies the collection.
            lock(_channels)
                while(_channels.Count > 0)
                    _channels.Values.First().Close();
        }

        /// <summary>
        /// Determines if a particular sub-channel is open.<para/>
        /// WARNING: This method is not thread-safe.
        /// </summary>
        /// <param name="id">The ID of the sub-channel to check.</param>
        public bool IsChannelOpen(TIdentifier id)
        {
            lock(_channels)
                return _channels.ContainsKey(id);
        }

        /// <summary>
        /// Gets an enumerator for accessing the sub-channels.
        /// </summary>
        public IEnumerator<SplitChannel<TIdentifier>> GetEnumerator() => _channels.Values.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    #endregion
    #region Identifier Management

        /// <summary>
        /// Generates the ID to use for the next channel to open.
        /// </summary>
        protected abstract TIdentifier GetNextChannelID();

        /// <summary>
        /// Gets the ID to use for the next channel to open.<para/>
        /// This method is thread-safe.
        /// </summary>
        public TIdentifier GetAvailableChannelID()
        {
            lock(_channels)
            {
                TIdentifier id;
                // GetNextChannelID must eventually return an ID not in use, or this loop never
                // ends.
                do id=GetNextChannelID();
                while(IsChannelOpen(id));
                return id;
            }
        }

        /// <summary>
        /// Reads an identifier from the front of a message.
        /// </summary>
        /// <param name="reader">A BinaryReader that will read the user data.</param>
        /// <param name="msg">The original message.</param>
        /// <returns>The identifier.</returns>
        protected abstract TIdentifier ReadIdentifier(BinaryReader reader, Message msg);

        /// <summary>
        /// Writes and identifier to the start of a message.
        /// </summary>
        /// <param name="writer">A BinaryWriter to write the identifier to.</param>
        /// <param name="id">The identifier to write.</param>
        /// <param name="streamIndex">Outputs the index of the stream to send the message over. Typically, this is only handled by the base channel, not by the ChannelSplitter.</param>
        protected abstract void WriteIdentifier(BinaryWriter writer, TIdentifier id, ref byte streamIndex);

        /// <summary>
        /// Gets the size of an identifier once written into a message.
        /// </summary>
        /// <returns>The size of an identifier once written into a message.</returns>
        protected abstract int GetIdentifierSize();

    #endregion
    #region Message Routing

        private void OnMessageReceived(object? sender, MessageReceivedEventArgs e)
        {
            // Extract out the user data.
            var stream = e.Message.Data.GetStream(true);
            var reader = e.Message.Data.GetReader(false);
            var id = ReadIdentifier(reader, e.Message);

            // Dispatch the message to the right channel.
            if(_channels.TryGetValue(id, out var channel))
            {
                // ReadIdentifier must leave the stream just past the identifier; everything from
                // that position to the end becomes the sub-channel's payload.
                var newData = MessageData.Alloc(stream, (int)(stream.Length-stream.Position));
                var newMessage = Message.Alloc(newData, e.Message.SenderID, e.Message.SenderEP, e.Message.SourceChannel, e.Message.Mode, e.Message.StreamIndex);
                newData.Release();
                channel.ReceiveMessage(newMessage);
                // These Releases balance the Alloc calls above; only a channel that queued the
                // message keeps it alive.
                newMessage.Release();
            }
            else if(ThrowIfChannelNotOpen)
                throw new RoutingException<TIdentifier>(id);
        }

        private void OnBaseChannelClosed(object? sender, EventArgs e)
        {
            // Losing the base channel closes the splitter and all its sub-channels.
            Close();
        }

    #endregion
    }
}
