/*
 * A 128-bit machine identifier stored as two 64-bit halves, with random creation, hex parsing and
 * formatting, equality, ordering and hashing. Text serialization stores the 32-digit hex string
 * from ToString and reads it back through Parse. Binary serialization writes _id1 then _id2 as raw
 * 64-bit values and reads them in the same order. Zero is the all-zero value, which NewRandom
 * never returns.
 */
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectBits;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Halfling.Platforms {
    public readonly struct MachineID : IGenericSerializable, IBinarySerializable {
        public static readonly MachineID Zero = new MachineID(0, 0);

        public MachineID(ulong id1, ulong id2) {
            _id1 = id1;
            _id2 = id2;
        }

        [GenericConstructor]
        private MachineID(GenericSerialReader reader, MemberInfo member) {
            // A string that is not exactly 32 valid hex digits makes Parse throw FormatException.
            var str = reader.Read<string>(ReadFlags.None, null, member)!;
            this = Parse(str);
        }

        /// <summary>
        /// Reads _id1 before _id2, matching the order the binary WriteTo writes them.
        /// </summary>
        [BinaryConstructor, ObjectBitsConstructor]
        private MachineID(BinaryReader reader) {
            _id1 = reader.ReadUInt64();
            _id2 = reader.ReadUInt64();
        }

        /// <summary>
        /// Redraws both halves only when both come out zero, so the result always differs from
        /// Zero.
        /// </summary>
        public static MachineID NewRandom() {
            ulong id1, id2;
            do {
                id1 = CryptoRand.Instance.UInt64();
                id2 = CryptoRand.Instance.UInt64();
            } while (id1 == 0 && id2 == 0);
            return new MachineID(id1, id2);
        }

        /// <summary>
        /// The first 16 digits become _id1 and the last 16 become _id2, e.g.
        /// '00000000000000010000000000000002' parses to (1, 2); hex digits are read
        /// case-insensitively.
        /// </summary>
        public static MachineID Parse(string str) {
            if (str.Length != 32)
                throw new FormatException("Expected string to be exactly 32 characters.");

            var id1 = ulong.Parse(str.Substring(0, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var id2 = ulong.Parse(str.Substring(16, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new MachineID(id1, id2);
        }

        /// <summary>
        /// Same format as Parse, but on failure it returns false and sets id to the all-zero
        /// default instead of throwing.
        /// </summary>
        public static bool TryParse(string str, out MachineID id) {
            if (str.Length == 32 &&
                ulong.TryParse(str.Substring(0, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var id1) &&
                ulong.TryParse(str.Substring(16, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var id2)) {
                id = new MachineID(id1, id2);
                return true;
            }

            id = default;
            return false;
        }

        public void Deconstruct(out ulong id1, out ulong id2) {
            id1 = _id1;
            id2 = _id2;
        }

        public override bool Equals(object? obj) {
            if (obj != null && obj is MachineID id)
                return Equals(id);
            return false;
        }

        public bool Equals(MachineID other) {
            return _id1 == other._id1 && _id2 == other._id2;
        }

        /// <summary>
        /// Scaling the first hash by 397 before the xor keeps swapped halves apart: (1, 2) hashes
        /// to 399 and (2, 1) to 795; unchecked lets the multiply wrap instead of throwing.
        /// </summary>
        public override int GetHashCode() {
            unchecked {
                return (_id1.GetHashCode() * 397) ^ _id2.GetHashCode();
            }
        }

        /// <summary>
        /// Compares _id1 first and uses _id2 only to break ties, which matches the ordinal order of
        /// the ToString output.
        /// </summary>
        public int CompareTo(MachineID other) {
            var c = _id1.CompareTo(other._id1);
            if (c != 0)
                return c;
            return _id2.CompareTo(other._id2);
        }

        /// <summary>
        /// X16 pads each half to 16 uppercase digits, so the text is always 32 characters and
        /// round-trips through Parse.
        /// </summary>
        public override string ToString() {
            return string.Concat(_id1.ToString("X16"), _id2.ToString("X16"));
        }

        void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo member) {
            writer.Write(ToString(), WriteFlags.None, null, member);
        }

        void IBaseSerializable<BinarySerializer, BinaryWriter>.WriteTo(BinarySerializer s, BinaryWriter dest, ProgressTracker? progressTracker, MemberInfo? member) {
            dest.Write(_id1);
            dest.Write(_id2);
        }

        public static bool operator ==(MachineID left, MachineID right) {
            return left.Equals(right);
        }

        public static bool operator !=(MachineID left, MachineID right) {
            return !left.Equals(right);
        }

        //Serialized
        private readonly ulong _id1;
        private readonly ulong _id2;
    }
}
