using System;
using System.Collections.Generic;
using System.IO;

namespace Halfling.Network.Messages
{
    /// <summary>
    /// Splits a channel into one sub-channel per networked object. Each message starts with the object's
    /// ID: its owner's messenger ID, then its index in as many bits as the alias size gives (8, 16, else 32).
    /// </summary>
    public class ChannelObjectIDSplitter : ChannelSplitter<NetObjectID>
    {
        private readonly AliasSize _indexSize;
        private readonly Dictionary<MessengerID, int> _nextIndexes = new Dictionary<MessengerID, int>();

        public ChannelObjectIDSplitter(IChannel baseChannel, AliasSize indexSize = AliasSize.Default)
            : base(baseChannel)
        {
            _indexSize = indexSize;
        }

        /// <summary>
        /// Opens the channel of the object with this owner and index.
        /// </summary>
        public SplitChannel<NetObjectID> OpenChannel(MessengerID ownerID, int index) => OpenChannel(new NetObjectID(ownerID, index));

        /// <summary>
        /// Opens a channel for a new object of this owner, at the owner's next free index.
        /// </summary>
        public SplitChannel<NetObjectID> OpenChannel(MessengerID ownerID)
        {
            lock(_nextIndexes)
            {
                _nextIndexes.TryGetValue(ownerID, out int index);
                while(IsChannelOpen(new NetObjectID(ownerID, index)))
                    index++;
                _nextIndexes[ownerID] = index + 1;
                return OpenChannel(new NetObjectID(ownerID, index));
            }
        }

        /// <inheritdoc/>
        protected override NetObjectID GetNextChannelID()
        {
            lock(_nextIndexes)
            {
                _nextIndexes.TryGetValue(MessengerID.Zero, out int index);
                _nextIndexes[MessengerID.Zero] = index + 1;
                return new NetObjectID(MessengerID.Zero, index);
            }
        }

        /// <inheritdoc/>
        protected override NetObjectID ReadIdentifier(BinaryReader reader, Message msg)
        {
            var owner = new MessengerID(reader.ReadUInt64());
            int index = _indexSize switch
            {
                AliasSize.Bits8 => reader.ReadByte(),
                AliasSize.Bits16 => reader.ReadUInt16(),
                _ => reader.ReadInt32(),
            };
            return new NetObjectID(owner, index);
        }

        /// <inheritdoc/>
        protected override void WriteIdentifier(BinaryWriter writer, NetObjectID id, ref byte streamIndex)
        {
            writer.Write((ulong)id.OwnerID);
            switch(_indexSize)
            {
                case AliasSize.Bits8: writer.Write(checked((byte)id.ObjectIndex)); break;
                case AliasSize.Bits16: writer.Write(checked((ushort)id.ObjectIndex)); break;
                default: writer.Write(id.ObjectIndex); break;
            }
        }

        /// <inheritdoc/>
        protected override int GetIdentifierSize() => sizeof(ulong) + _indexSize switch
        {
            AliasSize.Bits8 => 1,
            AliasSize.Bits16 => 2,
            _ => 4,
        };
    }
}
