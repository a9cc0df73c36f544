using System;

namespace Halfling.Network
{
    /// <summary>
    /// Thrown when a message arrives for a sub-channel that is not open.
    /// </summary>
    /// <typeparam name="TIdentifier">The type of the sub-channel identifiers.</typeparam>
    public class RoutingException<TIdentifier> : Exception
    {
        public RoutingException(TIdentifier id)
            : base($"A message was received for the channel {id}, which is not open.")
        {
            ChannelID = id;
        }

        /// <summary>
        /// The identifier of the channel the message was for.
        /// </summary>
        public TIdentifier ChannelID { get; }
    }
}
