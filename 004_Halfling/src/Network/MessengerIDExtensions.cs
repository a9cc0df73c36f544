using System.IO;

namespace Halfling.Network
{
    /// <summary>
    /// Reads and writes a <see cref="MessengerID"/> as its 8 raw bytes.
    /// </summary>
    public static class MessengerIDExtensions
    {
        public static MessengerID ReadMessengerID(this BinaryReader reader) => new MessengerID(reader.ReadUInt64());

        public static void Write(this BinaryWriter writer, MessengerID id) => writer.Write((ulong)id);
    }
}
