using System.Net;

namespace Halfling.Network
{
    /// <summary>
    /// A datagram socket a <see cref="NetworkMessenger"/> sends and receives through: the real UDP socket
    /// (<see cref="NonVirtualSocket"/>) or a wrapper around one.
    /// </summary>
    public interface IVirtualSocket
    {
        /// <summary>
        /// Raised for every datagram received, on whatever thread received it.
        /// </summary>
        event PacketReceiveHandler PacketReceivedAsync;

        /// <summary>
        /// The largest datagram, in bytes, that can be sent.
        /// </summary>
        int MaxPacketSize { get; }

        /// <summary>
        /// Sends the whole of <paramref name="data"/> as one datagram.
        /// </summary>
        void SendPacket(MessageData data, IPEndPoint destination);

        /// <summary>
        /// Stops sending and receiving.
        /// </summary>
        void Close();
    }
}
