using System;

namespace Halfling.Network
{
    /// <summary>
    /// Raised by a channel for each message it receives. A handler sets <see cref="Enqueue"/> to keep the
    /// message in the channel's queue for <see cref="IChannel.DequeueMessage"/>.
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(Message message, bool enqueue)
        {
            Message = message;
            Enqueue = enqueue;
        }

        /// <summary>
        /// The message; valid only while the handler runs unless the handler retains it.
        /// </summary>
        public Message Message { get; }

        /// <summary>
        /// True to queue the message in the channel.
        /// </summary>
        public bool Enqueue { get; set; }
    }
}
