using System.IO;

namespace Halfling.Network
{
    /// <summary>
    /// Splits a channel by stream index: sub-channel N sends on stream N and receives what arrives on stream N.
    /// Nothing is added to the messages, so a sub-channel has the whole ideal message length of the base channel.
    /// </summary>
    public class ChannelStreamIndexSplitter : ChannelSplitter<byte>
    {
        private byte _nextChannelID;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="baseChannel">The channel to split.</param>
        /// <param name="initialChannels">The number of sub-channels to open at once (streams 0, 1, ...).</param>
        public ChannelStreamIndexSplitter(IChannel baseChannel, int initialChannels = 0)
            : base(baseChannel, initialChannels)
        {
        }

        /// <inheritdoc/>
        protected override byte GetNextChannelID() => _nextChannelID++;

        /// <inheritdoc/>
        protected override byte ReadIdentifier(BinaryReader reader, Message msg) => msg.StreamIndex;

        /// <inheritdoc/>
        protected override void WriteIdentifier(BinaryWriter writer, byte id, ref byte streamIndex) => streamIndex = id;

        /// <inheritdoc/>
        protected override int GetIdentifierSize() => 0;
    }
}
