using System.Net;

namespace Halfling.Network
{
    /// <summary>
    /// A received message with the object read from it (by a <see cref="SerializedChannel{TObject}"/>). It holds
    /// a reference to the message data until <see cref="Release"/>.
    /// </summary>
    /// <typeparam name="TObject">The type of the object.</typeparam>
    public sealed class DeserializedMessage<TObject>
    {
        private DeserializedMessage(TObject obj, MessageData data, MessengerID? senderID, IPEndPoint? senderIPEP, IChannel? sourceChannel, TransmitMode mode)
        {
            Object = obj;
            Data = data;
            SenderID = senderID;
            SenderIPEP = senderIPEP;
            SourceChannel = sourceChannel;
            Mode = mode;
        }

        /// <summary>
        /// The object read from the message.
        /// </summary>
        public TObject Object { get; }

        /// <summary>
        /// The bytes of the message.
        /// </summary>
        public MessageData Data { get; }

        /// <summary>
        /// The messenger that sent the message, if known.
        /// </summary>
        public MessengerID? SenderID { get; }

        /// <summary>
        /// The address the message came from, if known.
        /// </summary>
        public IPEndPoint? SenderIPEP { get; }

        /// <summary>
        /// The channel the message was received on.
        /// </summary>
        public IChannel? SourceChannel { get; }

        /// <summary>
        /// How the message was sent.
        /// </summary>
        public TransmitMode Mode { get; }

        /// <summary>
        /// Gets a message for <paramref name="obj"/>, retaining <paramref name="data"/>.
        /// </summary>
        public static DeserializedMessage<TObject> Alloc(TObject obj, MessageData data, MessengerID? senderID, IPEndPoint? senderIPEP, IChannel? sourceChannel, TransmitMode mode)
        {
            data.Retain();
            return new DeserializedMessage<TObject>(obj, data, senderID, senderIPEP, sourceChannel, mode);
        }

        /// <summary>
        /// Gives back the reference to the data.
        /// </summary>
        public void Release() => Data.Release();
    }
}
