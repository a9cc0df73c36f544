/*
 * Holds a serializable pair of colors, from and to, with value equality. The order of the pair
 * matters to both Equals and the hash. Reverse swaps the pair. Because serialization is explicit,
 * only the two marked fields are written and read.
 */
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;

namespace Garvetix.Ships
{
  [ReflectiveSerialization(Explicit = true)]
  internal struct ColorInfo : IEquatable<ColorInfo>
  {
    [Serialize]
    public Color FromColor;

    [Serialize]
    public Color ToColor;

    public ColorInfo(Color fromColor, Color toColor)
    {
      this.FromColor = fromColor;
      this.ToColor = toColor;
    }

    public bool Equals(ColorInfo other) => this.FromColor.Equals(other.FromColor) && this.ToColor.Equals(other.ToColor);

    public override bool Equals(object obj)
    {
      bool isEqual;
      if (obj is ColorInfo other)
      {
        isEqual = this.Equals(other);
      }
      else
      {
        isEqual = false;
      }
      return isEqual;
    }

    /// <summary>
    /// Multiplication binds tighter than xor, so this is (From * 397) ^ To. Swapping the colors
    /// therefore usually changes the hash, which matches the order-sensitive Equals.
    /// </summary>
    public override int GetHashCode() => this.FromColor.GetHashCode() * 397 ^ this.ToColor.GetHashCode();

    /// <summary>
    /// Calling Reverse twice gives a value equal to the original.
    /// </summary>
    public ColorInfo Reverse() => new ColorInfo(this.ToColor, this.FromColor);

    public static bool operator ==(ColorInfo ci1, ColorInfo ci2) => ci1.Equals(ci2);

    public static bool operator !=(ColorInfo ci1, ColorInfo ci2) => !ci1.Equals(ci2);
  }
}
