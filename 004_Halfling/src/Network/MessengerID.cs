using System;
using System.IO;
using System.Reflection;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;

namespace Halfling.Network
{
    /// <summary>
    /// Identifies one messenger (one program taking part in a network session). Each messenger draws a
    /// random, nonzero ID when it is created and tells it to every peer in the connection handshake.
    /// </summary>
    public readonly struct MessengerID : IEquatable<MessengerID>, IComparable<MessengerID>, IGenericSerializable, IBinarySerializable
    {
        /// <summary>
        /// The ID no messenger has: used for "nobody" and as the default.
        /// </summary>
        public static readonly MessengerID Zero = new MessengerID(0);

        private readonly ulong _id;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="id">The raw value of the ID.</param>
        public MessengerID(ulong id)
        {
            _id = id;
        }

        [BinaryConstructor]
        private MessengerID(BinaryReader reader)
        {
            _id = reader.ReadUInt64();
        }

        [GenericConstructor]
        private MessengerID(GenericSerialReader reader, MemberInfo member)
        {
            _id = reader.Read<ulong>(ReadFlags.None, null, member);
        }

        void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
        {
            writer.Write(_id, WriteFlags.None, null, member);
        }

        void IBaseSerializable<BinarySerializer, BinaryWriter>.WriteTo(BinarySerializer s, BinaryWriter writer, ProgressTracker progressTracker, MemberInfo member)
        {
            writer.Write(_id);
        }

        public override bool Equals(object? obj) => obj is MessengerID other && Equals(other);

        public bool Equals(MessengerID other) => _id == other._id;

        public override int GetHashCode() => _id.GetHashCode();

        public int CompareTo(MessengerID other) => _id.CompareTo(other._id);

        /// <summary>
        /// The ID as 16 hex digits.
        /// </summary>
        public override string ToString() => _id.ToString("X16");

        public static bool operator ==(MessengerID left, MessengerID right) => left._id == right._id;

        public static bool operator !=(MessengerID left, MessengerID right) => left._id != right._id;

        public static explicit operator ulong(MessengerID id) => id._id;

        public static explicit operator MessengerID(ulong id) => new MessengerID(id);
    }
}
