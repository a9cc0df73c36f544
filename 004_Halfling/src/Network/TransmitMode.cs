namespace Halfling.Network
{
    /// <summary>
    /// How a message travels. Every message goes in one datagram; the modes differ in what happens when a
    /// datagram is lost or overtaken.
    /// </summary>
    public enum TransmitMode : byte
    {
        /// <summary>Sent once, handed over as it arrives (lost or out of order as the network has it).</summary>
        None,

        /// <summary>Sent once, handed over as it arrives.</summary>
        Unreliable,

        /// <summary>Sent once; a message older than one already handed over on the same stream is dropped.</summary>
        Volatile,

        /// <summary>Sent once, handed over as it arrives.</summary>
        BestEffort,

        /// <summary>Resent until acknowledged; handed over exactly once and in order within its stream.</summary>
        Reliable,

        /// <summary>As <see cref="Reliable"/>.</summary>
        OrderedUDP,

        /// <summary>As <see cref="Reliable"/>.</summary>
        Accumulated,
    }
}
