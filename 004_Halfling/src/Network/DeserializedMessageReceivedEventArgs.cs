using System;

namespace Halfling.Network
{
    /// <summary>
    /// Raised by a <see cref="SerializedChannel{TObject}"/> for each message it receives; a handler sets
    /// <see cref="Enqueue"/> to keep the message in the channel's queue.
    /// </summary>
    public class DeserializedMessageReceivedEventArgs<TObject> : EventArgs
    {
        public DeserializedMessageReceivedEventArgs(DeserializedMessage<TObject> message, bool enqueue)
        {
            Message = message;
            Enqueue = enqueue;
        }

        /// <summary>
        /// The message.
        /// </summary>
        public DeserializedMessage<TObject> Message { get; }

        /// <summary>
        /// True to queue the message in the channel.
        /// </summary>
        public bool Enqueue { get; set; }
    }
}
