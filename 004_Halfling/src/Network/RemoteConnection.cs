using System;
using System.Net;
using Halfling.Timing;

namespace Halfling.Network
{
    /// <summary>
    /// This class represents a connection to some remote computer.
    /// </summary>
    public abstract partial class RemoteConnection : Connection
    {
        #region Constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="id">The remote computer's ID.</param>
        /// <param name="localMessenger">The local messenger that contains this connection.</param>
        protected RemoteConnection( MessengerID id, NetworkMessenger localMessenger )
            : base( id, localMessenger )
        {
            // The messenger is kept here in addition to being passed to the base constructor.
            LocalMessenger = localMessenger;
        }
        #endregion

        #region Properties
        /// <summary>
        /// The local messenger that contains this connection.
        /// </summary>
        public new NetworkMessenger LocalMessenger { get; }

        /// <summary>
        /// The address of the remote computer.
        /// </summary>
        public abstract IPEndPoint TargetEndPoint { get; }

        /// <summary>
        /// Half the round trip time to the remote computer, smoothed over the last measurements.
        /// </summary>
        public abstract Time Latency { get; }

        /// <summary>
        /// The fraction (0 to 1) of datagrams to the remote computer, or of their acknowledgements, that were
        /// lost lately.
        /// </summary>
        public abstract float CurrentUnreliableMessageLossRate { get; }
        #endregion

        #region Other Overrides
        /// <summary>
        /// Gets debugging information about this connection.
        /// </summary>
        /// <returns>Some debugging information.</returns>
        public override String GetDebugText()
        {
            // The ".000" format has no digit before the point, so 0.0421 seconds shows as ".042".
            return $"{base.GetDebugText()} (Latency: {Latency.ToString( ".000" )} sec)";
        }
        #endregion
    }
}
