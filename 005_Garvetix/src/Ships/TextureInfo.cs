/*
 * Holds a serializable pair of texture names, from and to, with order-sensitive value equality,
 * and Reverse swaps the two.
 */
using Halfling.Serialization;
using System;

namespace Garvetix.Ships
{
  [ReflectiveSerialization(Explicit = true)]
  internal struct TextureInfo : IEquatable<TextureInfo>
  {
    [Serialize]
    public string FromTexture;

    [Serialize]
    public string ToTexture;

    public TextureInfo(string fromTexture, string toTexture)
    {
      this.FromTexture = fromTexture;
      this.ToTexture = toTexture;
    }

    /// <summary>
    /// object.Equals treats two null names as equal and otherwise compares string content.
    /// </summary>
    public bool Equals(TextureInfo other) => object.Equals((object) this.FromTexture, (object) other.FromTexture) && object.Equals((object) this.ToTexture, (object) other.ToTexture);

    public override bool Equals(object obj)
    {
      bool isEqual;
      if (obj is TextureInfo other)
      {
        isEqual = this.Equals(other);
      }
      else
      {
        isEqual = false;
      }
      return isEqual;
    }

    public override int GetHashCode()
    {
      // A null name contributes 0. Only FromTexture is multiplied by 397, so swapping the names
      // usually changes the hash.
      int hash = (this.FromTexture != null ? this.FromTexture.GetHashCode() : 0) * 397;
      return (this.ToTexture != null ? this.ToTexture.GetHashCode() : 0) ^ hash;
    }

    /// <summary>
    /// Calling Reverse twice gives a value equal to the original.
    /// </summary>
    public TextureInfo Reverse() => new TextureInfo(this.ToTexture, this.FromTexture);

    public static bool operator ==(TextureInfo ti1, TextureInfo ti2) => ti1.Equals(ti2);

    public static bool operator !=(TextureInfo ti1, TextureInfo ti2) => !ti1.Equals(ti2);
  }
}
