/*
 * Stores a ship's roof base color and texture, two roof decal colors and the crew uniform color,
 * with value equality across all five. Serialization is written by hand: WriteTo stores each field
 * under its own name, and ReadContentFrom reads each one back as optional. A color missing from
 * the data reads as Color.White. This differs from the constructor, where an omitted crew uniform
 * color is default(Color).
 */
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;

namespace Garvetix.Ships
{
  internal struct PaintScheme : IEquatable<PaintScheme>, IGenericSerializable, IGenericContentDeserializable
  {
    public Color RoofBaseColor;
    public string RoofBaseTexture;
    public Color RoofDecalColor1;
    public Color RoofDecalColor2;
    public Color CrewUniformColor;

    public PaintScheme(
      Color roofBaseColor,
      string roofBaseTexture,
      Color roofDecalColor1,
      Color roofDecalColor2,
      Color crewUniformColor = default)
    {
      this.RoofBaseColor = roofBaseColor;
      this.RoofBaseTexture = roofBaseTexture;
      this.RoofDecalColor1 = roofDecalColor1;
      this.RoofDecalColor2 = roofDecalColor2;
      this.CrewUniformColor = crewUniformColor;
    }

    /// <summary>
    /// object.Equals makes two null textures equal and a null texture unequal to any string.
    /// Non-null textures compare by string content.
    /// </summary>
    public bool Equals(PaintScheme other) => this.RoofBaseColor.Equals(other.RoofBaseColor) && object.Equals((object) this.RoofBaseTexture, (object) other.RoofBaseTexture) && this.RoofDecalColor1.Equals(other.RoofDecalColor1) && this.RoofDecalColor2.Equals(other.RoofDecalColor2) && this.CrewUniformColor.Equals(other.CrewUniformColor);

    public override bool Equals(object obj)
    {
      bool isEqual;
      if (obj is PaintScheme other)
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
      // Each field is folded in with multiply-by-397-then-xor. A null texture contributes 0.
      int hash = ((this.RoofBaseColor.GetHashCode() * 397 ^ (this.RoofBaseTexture != null ? this.RoofBaseTexture.GetHashCode() : 0)) * 397 ^ this.RoofDecalColor1.GetHashCode()) * 397 ^ this.RoofDecalColor2.GetHashCode();
      return (hash * 397 ^ this.CrewUniformColor.GetHashCode());
    }

    /// <summary>
    /// Keys come from nameof, so renaming a field changes its serialized key and stops older data
    /// from matching on read.
    /// </summary>
    void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker)
    {
      writer.WriteToPath(nameof (RoofBaseColor), (object) this.RoofBaseColor);
      // The texture is the only value written with its type passed explicitly, as string.
      writer.WriteToPath(nameof (RoofBaseTexture), this.RoofBaseTexture, typeof (string));
      writer.WriteToPath(nameof (RoofDecalColor1), (object) this.RoofDecalColor1);
      writer.WriteToPath(nameof (RoofDecalColor2), (object) this.RoofDecalColor2);
      writer.WriteToPath(nameof (CrewUniformColor), (object) this.CrewUniformColor);
    }

    /// <summary>
    /// Reads the same keys WriteTo writes. A missing texture takes whatever ReadOptionalFromPath
    /// returns without a fallback, while missing colors fall back to white.
    /// </summary>
    void IGenericContentDeserializable.ReadContentFrom(
      GenericSerialReader reader,
      ProgressTracker progressTracker)
    {
      this.RoofBaseColor = reader.ReadOptionalFromPath<Color>(nameof (RoofBaseColor), Color.White);
      this.RoofBaseTexture = reader.ReadOptionalFromPath<string>(nameof (RoofBaseTexture));
      this.RoofDecalColor1 = reader.ReadOptionalFromPath<Color>(nameof (RoofDecalColor1), Color.White);
      this.RoofDecalColor2 = reader.ReadOptionalFromPath<Color>(nameof (RoofDecalColor2), Color.White);
      this.CrewUniformColor = reader.ReadOptionalFromPath<Color>(nameof (CrewUniformColor), Color.White);
    }

    public static bool operator ==(PaintScheme ps1, PaintScheme ps2) => ps1.Equals(ps2);

    public static bool operator !=(PaintScheme ps1, PaintScheme ps2) => !ps1.Equals(ps2);
  }
}
