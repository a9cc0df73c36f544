using System.Net;

namespace Halfling.Network
{
    /// <summary>
    /// Handles one datagram received by an <see cref="IVirtualSocket"/>. It may be called on any thread, and
    /// the data is only valid until the handler returns.
    /// </summary>
    public delegate void PacketReceiveHandler(MessageData data, IPEndPoint sender);
}
