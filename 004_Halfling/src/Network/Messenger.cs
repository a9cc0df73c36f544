using System;
using Halfling.Timing;

namespace Halfling.Network
{
    /// <summary>
    /// One participant in a network session, identified by <see cref="UniqueID"/>.
    /// </summary>
    public abstract class Messenger
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="uniqueID">The ID of this messenger.</param>
        protected Messenger(MessengerID uniqueID)
        {
            UniqueID = uniqueID;
        }

        /// <summary>
        /// Raised each time the messenger is about to send what is due, after it handled what it received:
        /// the moment to send periodic state.
        /// </summary>
        public event EventHandler<EventArgs>? BeforeSendMessages;

        /// <summary>
        /// The ID of this messenger, as its peers know it.
        /// </summary>
        public MessengerID UniqueID { get; }

        /// <summary>
        /// The time since this messenger started.
        /// </summary>
        public abstract Time ClockTime { get; }

        /// <summary>
        /// Raises <see cref="BeforeSendMessages"/>.
        /// </summary>
        protected void InvokeBeforeSendMessages() => BeforeSendMessages?.Invoke(this, EventArgs.Empty);
    }
}
