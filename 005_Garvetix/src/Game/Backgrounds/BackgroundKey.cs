/*
 * Holds a style name and a seed as one value, compared field by field so that equal pairs also
 * hash alike.
 */
using System;

using Halfling.Serialization;

namespace Garvetix.Game.Backgrounds {
    [ReflectiveSerializable(Explicit=true)]
    internal struct BackgroundKey : IEquatable<BackgroundKey> {
        [Serial] public string Style;
        [Serial] public ulong Seed;

        public BackgroundKey(string style, ulong seed) {
            Style = style;
            Seed  = seed;
        }

        /// <summary>
        /// Styles compare ordinally and case-sensitively, and two null styles count as equal.
        /// </summary>
        public bool Equals(BackgroundKey other) =>
            string.Equals(Style, other.Style) && Seed == other.Seed;

        public override bool Equals(object obj) {
            if (obj == null) return false;
            // The type test keeps other types from reaching the unboxing cast.
            return obj is BackgroundKey && Equals((BackgroundKey)obj);
        }

        /// <summary>
        /// A null style contributes 0, and the style hash is multiplied by 397 before being XORed
        /// with the seed hash.
        /// </summary>
        public override int GetHashCode() =>
            (Style?.GetHashCode() ?? 0) * 397 ^ Seed.GetHashCode();

        public override string ToString() =>
            $"Style: {Style}, Seed: {Seed}";

        /// <summary>
        /// Both operators delegate to Equals, so all three always agree.
        /// </summary>
        public static bool operator ==(BackgroundKey bk1, BackgroundKey bk2) =>
            bk1.Equals(bk2);
        public static bool operator !=(BackgroundKey bk1, BackgroundKey bk2) =>
            !bk1.Equals(bk2);
    }
}
