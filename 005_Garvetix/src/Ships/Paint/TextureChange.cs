/*
 * Value type that pairs a source texture name with its replacement, compares by value on both
 * strings, and can be flipped with Reverse; == and != delegate to Equals.
 */
using System;
using Halfling.Serialization;

namespace Garvetix.Ships.Paint
{
    [ReflectiveSerialization(Explicit = true)]
    internal struct TextureChange : IEquatable<TextureChange> {
        [Serialize]
        public string FromTexture;
        [Serialize]
        public string ToTexture;

        public TextureChange(string fromTexture, string toTexture) {
            this.FromTexture = fromTexture;
            this.ToTexture = toTexture;
        }

        public readonly bool Equals(TextureChange other) {
            // object.Equals counts two null strings as equal and compares non-null strings by
            // content.
            return object.Equals(this.FromTexture,other.FromTexture) && object.Equals(this.ToTexture,other.ToTexture);
        }

        public readonly override bool Equals(object obj) {
            return obj is TextureChange && this.Equals((TextureChange)obj);
        }

        /// <summary>
        /// Null fields hash as 0; multiplying the first hash by 397 before the XOR keeps order
        /// significant, so (a,b) and its Reverse (b,a) usually hash differently.
        /// </summary>
        public readonly override int GetHashCode() {
            int hash = this.FromTexture?.GetHashCode()??0;
            return hash*397^(this.ToTexture?.GetHashCode()??0);
        }

        public readonly TextureChange Reverse() {
            return new TextureChange(this.ToTexture,this.FromTexture);
        }

        public static bool operator ==(TextureChange ti1,TextureChange ti2) {
            return ti1.Equals(ti2);
        }

        public static bool operator !=(TextureChange ti1,TextureChange ti2) {
            return !ti1.Equals(ti2);
        }
    }
}
