using System;
using System.IO;

namespace Halfling.Network
{
    /// <summary>
    /// Exposes a Stream object built on top of IChannel<para/>
    /// This Stream will NOT retain the data for unread messages, returning to you the original MessageData when the
    /// whole message is read, allowing you to more precisely control data flow.
    /// </summary>
    public class ChannelStream : Stream
    {
        private readonly IChannel _channel;
        private readonly bool _leaveOpen;
        private readonly byte _streamIndex;
        private readonly Predicate<MessengerID>? _connectionFilter;
        private readonly MemoryStream _outBuf=new MemoryStream();
        private readonly MemoryStream _inBuf=new MemoryStream();
        private readonly int _idealMessageLength;
        private bool _disposed;

    #region Properties

        /// <inheritdoc/>
        public override bool CanRead  => true;

        /// <inheritdoc/>
        public override bool CanWrite => true;

        /// <inheritdoc/>
        public override bool CanSeek  => false;

        /// <inheritdoc/>
        public override long Length => throw new NotSupportedException();

        /// <inheritdoc/>
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the number of bytes sent over this channel so far.
        /// </summary>
        public long BytesSent { get; private set; }
        
        /// <summary>
        /// Gets the number of bytes the receiver has confirmed are received from this channel (via the remote ChannelStream.BytesReceived property).
        /// </summary>
        public long BytesSentConfirmed { get; private set; }

        /// <summary>
        /// Gets the number of bytes this channel has received so far.
        /// </summary>
        public long BytesReceived { get; private set; }

        /// <summary>
        /// Gets the number of bytes that have been written to this stream, but not yet delivered to the recipient.
        /// </summary>
        public long UnsentBytes => (int)(_outBuf.Length - _outBuf.Position);

        /// <summary>
        /// Gets the number of bytes that were receved but not yet read by the application.
        /// </summary>
        public long UnreadBytes => (int)(_inBuf.Length - _inBuf.Position);

        /// <summary>
        /// Maximum number of bytes that the send or receive buffers will hold.
        /// </summary>
        public int MaxTransitingBytes { get; set; }=1024000;

    #endregion


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="channel">The base channel upon which communication will be built.</param>
        /// <param name="leaveOpen">When true, the base channel will be left open when this stream is disposed.</param>
        /// <param name="streamIndex">The stream index over which user data is to be sent if the underlying channel uses stream indices.</param>
        /// <param name="connectionFilter">If specified, only the connections matching this predicate will have their data routed to this channel.</param>
        public ChannelStream(IChannel channel, bool leaveOpen=false, byte streamIndex=0, Predicate<MessengerID>?connectionFilter=null)
        {
            if(channel==null)
                throw new ArgumentNullException(nameof(channel));

            _channel=channel;
            _leaveOpen=leaveOpen;
            _streamIndex=streamIndex;
            _connectionFilter=connectionFilter;
            _channel.MessageReceived+=OnMessageReceived;
            // 8 bytes per message are reserved for the Int64 acknowledgement trailer; e.g. an
            // ideal length of 1024 leaves 1016 payload bytes.
            _idealMessageLength=_channel.GetIdealMessageLength(TransmitMode.Reliable)-8;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="channel">The base channel upon which communication will be built.</param>
        /// <param name="targetID">The remote network member to communicate with.</param>
        /// <param name="leaveOpen">When true, the base channel will be left open when this stream is disposed.</param>
        /// <param name="streamIndex">The stream index over which user data is to be sent if the underlying channel uses stream indices.</param>
        public ChannelStream(IChannel channel, MessengerID targetID, bool leaveOpen=false, byte streamIndex=0)
        : this(channel, leaveOpen, streamIndex, id => id==targetID)
        {
        }

    #region Method Overrides

        /// <inheritdoc/>
        public override void Flush()
        {
            // Sends everything pending, but still only while the in-flight limit allows, so bytes
            // may remain unsent.
            Flush(true, false);
        }

        /// <inheritdoc/>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Returns only bytes already received; 0 means nothing is buffered yet, not end of
            // stream.
            return _inBuf.Read(buffer, offset, count);
        }

        /// <inheritdoc/>
        public override int ReadByte()
        {
            return _inBuf.ReadByte();
        }

        /// <inheritdoc/>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Appends at the end while keeping Position, which marks how much has already been
            // sent.
            long oldPos=_outBuf.Position;
            _outBuf.Position=_outBuf.Length;
            _outBuf.Write(buffer, offset, count);
            _outBuf.Position=oldPos;

            Flush(false, false);
        }

        /// <inheritdoc/>
        public override void WriteByte(byte value)
        {
            long oldPos=_outBuf.Position;
            _outBuf.Position=_outBuf.Length;
            _outBuf.WriteByte(value);
            _outBuf.Position=oldPos;

            Flush(false, false);
        }

        /// <inheritdoc/>
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc/>
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            if(disposing)
            {
                _channel.MessageReceived-=OnMessageReceived;
                if(!_leaveOpen)
                    _channel.Close();

                _outBuf.Dispose();
                _inBuf.Dispose();
            }
        }

    #endregion
    #region Impl

        private void Flush(bool force, bool forceOneMessage)
        {
            // With force, any pending byte is sent; without it, only full ideal-length chunks go
            // out. Both stop once unconfirmed bytes reach MaxTransitingBytes. forceOneMessage
            // sends one message regardless, even with no payload, so an acknowledgement still gets
            // through.
            while(forceOneMessage || ((_outBuf.Length-_outBuf.Position) >= (force ? 1 : _idealMessageLength) && BytesSent-BytesSentConfirmed < MaxTransitingBytes))
            {
                int msgLen=(int)Mathx.Min(_idealMessageLength, _outBuf.Length-_outBuf.Position);

                // The loop only progresses if this advances _outBuf.Position by msgLen.
                using var data=MessageData.Alloc(_outBuf, msgLen);
                var writer=data.GetWriter(true);
                // Each message is laid out as [payload][Int64 BytesReceived]; the trailer tells
                // the peer how much of its data arrived.
                data.GetStream(true).Position=data.Length;
                writer.Write(BytesReceived);
                _channel.SendMessage(data, TransmitMode.Reliable, _streamIndex, _connectionFilter);

                // Only payload is counted, not the 8-byte trailer, so this matches the peer's
                // BytesReceived.
                BytesSent+=msgLen;
                forceOneMessage=false;
            }

            TrimBuffer(_outBuf);
        }

        private void OnMessageReceived(object? sender, MessageReceivedEventArgs e)
        {
            if(_connectionFilter!=null)
            {
                // Messages with no SenderID, or rejected by the filter, are ignored.
                if(e.Message.SenderID is not MessengerID id || !_connectionFilter(id))
                    return;
            }

            // Anything shorter than 8 bytes cannot hold the trailer and is ignored.
            if(e.Message.Data.Length < 8)
                return;

            TrimBuffer(_inBuf);
            long oldPos=_inBuf.Position;

            {
                _inBuf.Position=_inBuf.Length;
                var data=e.Message.Data;
                // The payload is everything except the trailing 8 bytes; a 100-byte message yields
                // 92.
                int msgLen=data.Length-8;
                var stream=data.GetStream(true);
                _inBuf.Write(stream.GetBuffer(), 0, msgLen);
                // Moving past the payload makes the reader below read the trailer.
                stream.Position+=msgLen;
                BytesReceived+=msgLen;

                var reader=data.GetReader(false);
                // Max keeps an older acknowledgement from lowering the confirmed count.
                BytesSentConfirmed=Mathx.Max(reader.ReadInt64(), BytesSentConfirmed);
            }

            // Restoring the read position keeps unread data readable after the append.
            _inBuf.Position=oldPos;

            // force is true when less than one ideal message is buffered, so a short tail is sent
            // now. When the message carried payload and nothing is unconfirmed, one message is sent
            // anyway to report the updated BytesReceived.
            Flush(_outBuf.Length-_outBuf.Position<_idealMessageLength, e.Message.Data.Length>8 && BytesSent-BytesSentConfirmed==0);
        }

        private void TrimBuffer(MemoryStream buffer)
        {
            // Compacts only once the consumed prefix exceeds MaxTransitingBytes. E.g. Position
            // 1,100,000 with Length 1,150,000 moves 50,000 bytes to the front and sets Position to
            // 0.
            if(buffer.Position > MaxTransitingBytes)
            {
                long remainingBytes=buffer.Length-buffer.Position;
                var bufferArray=buffer.GetBuffer();
                Array.Copy(bufferArray, buffer.Position, bufferArray, 0, remainingBytes);
                buffer.SetLength(remainingBytes);
                buffer.Position=0;
            }
        }

    #endregion
    }
}
