using System.IO;
using Halfling.Network;

namespace Garvetix.Multiplayer {

    /// <summary>
    /// Splits a channel into up to 256 sub-channels, each message carrying its sub-channel's ID
    /// in one byte in front of its data. The stream index is left to the sender.
    /// </summary>
    class ChannelSplitter8 : ChannelSplitter<byte> {
        private byte _nextChannelID;

        /// <param name="baseChannel">The channel to split.</param>
        /// <param name="initialChannels">The number of sub-channels to open at once (IDs 0, 1, ...).</param>
        public ChannelSplitter8(IChannel baseChannel, int initialChannels = 0)
            : base(baseChannel, initialChannels) {
        }

        protected override byte GetNextChannelID() => _nextChannelID++;

        protected override byte ReadIdentifier(BinaryReader reader, Message msg) => reader.ReadByte();

        protected override void WriteIdentifier(BinaryWriter writer, byte id, ref byte streamIndex) => writer.Write(id);

        protected override int GetIdentifierSize() => 1;
    }
}
