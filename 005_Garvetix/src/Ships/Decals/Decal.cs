/*
 * Describes one roof decal placement as a value: an ID that keys into ShipRules.Roofs.RoofDecals,
 * a grid location, a quarter-turn rotation from 0 to 3, and two flip flags. Rotation and the flips
 * are optional on deserialization, so they default to 0 and false when absent. GetRect takes the
 * decal's footprint from the rules, using the size for the current rotation. MirrorX and MirrorY
 * use that footprint to reflect the decal inside a bounds range. FlipAndRotateUVs turns the flags
 * and rotation into swapped texture coordinates on a quad.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Decals
{
  [ReflectiveSerialization(Explicit = true)]
  internal struct Decal : IEquatable<Decal>
  {
    [Serialize]
    public string ID;
    [Serialize]
    public IntVector2D Location;
    [Serialize(Optional = true)]
    public int Rotation;
    [Serialize(Optional = true)]
    public bool FlipX;
    [Serialize(Optional = true)]
    public bool FlipY;

    public Decal(string id, IntVector2D loc, int rot, bool flipX, bool flipY)
    {
      this.ID = id;
      this.Location = loc;
      this.Rotation = rot;
      this.FlipX = flipX;
      this.FlipY = flipY;
    }

    /// <summary>
    /// Throws ArgumentNullException for null rules. The size depends on Rotation because GetSize
    /// receives it.
    /// </summary>
    public IntRect GetRect(ShipRules shipRules) => shipRules != null ? new IntRect(this.Location, shipRules.Roofs.RoofDecals[this.ID].GetSize(this.Rotation)) : throw new ArgumentNullException(nameof (shipRules));

    public bool Equals(Decal other) => string.Equals(this.ID, other.ID) && this.Location.Equals(other.Location) && this.Rotation == other.Rotation && this.FlipX == other.FlipX && this.FlipY == other.FlipY;

    public override bool Equals(object obj)
    {
      bool flag;
      if (obj is Decal d1)
      {
        flag = this.Equals(d1);
      }
      else
      {
        flag = false;
      }
      return flag;
    }

    public override int GetHashCode()
    {
      // Each field's hash is multiplied by 397 before the next is xored in. A null ID contributes
      // 0.
      int num = (((((this.ID != null ? this.ID.GetHashCode() : 0) * 397) ^ this.Location.GetHashCode()) * 397 ^ this.Rotation) * 397 ^ this.FlipX.GetHashCode()) * 397;
      return (this.FlipY.GetHashCode() ^ num);
    }

    public override string ToString() => string.Format("ID: {0}, Location: {1}, Rotation: {2}, FlipX: {3}, FlipY: {4}", (object) this.ID, (object) this.Location, (object) this.Rotation, (object) this.FlipX, (object) this.FlipY);

    public Decal MirrorX(ShipRules shipRules, Range<int> shipBounds)
    {
      if (shipRules == null)
        throw new ArgumentNullException(nameof (shipRules));
      // Decal is a struct, so this is a copy, and the current value is left unchanged.
      Decal decal = this;
      // X becomes Min + Max - X - width, so the far edge lands where the near edge was, measured
      // from the other end. For example, Min 0, Max 10, X 2 and width 3 give X 5.
      decal.Location.X = shipBounds.Min + (shipBounds.Max - this.Location.X) - this.GetRect(shipRules).Width;
      // For rotations 0 and 2 a horizontal mirror toggles FlipX. For 1 and 3 it toggles FlipY, so
      // quarter-turned decals are treated as having their axes swapped.
      if (this.Rotation == 0 || this.Rotation == 2)
        decal.FlipX = !this.FlipX;
      else
        decal.FlipY = !this.FlipY;
      return decal;
    }

    public Decal MirrorY(ShipRules shipRules, Range<int> shipBounds)
    {
      if (shipRules == null)
        throw new ArgumentNullException(nameof (shipRules));
      Decal decal = this;
      // Same reflection as MirrorX, applied to Y with the footprint height.
      decal.Location.Y = shipBounds.Min + (shipBounds.Max - this.Location.Y) - this.GetRect(shipRules).Height;
      if (this.Rotation == 0 || this.Rotation == 2)
        decal.FlipY = !this.FlipY;
      else
        decal.FlipX = !this.FlipX;
      return decal;
    }

    /// <summary>
    /// Flips are applied before rotation, and reversing that order would mirror along the other
    /// axis of the rotated image. FlipX swaps V1 with V2 and V3 with V4, while FlipY swaps V1 with
    /// V3 and V2 with V4.
    /// </summary>
    public void FlipAndRotateUVs(ref Quad quad)
    {
      if (this.FlipX)
      {
        // Both flips together swap the diagonals, the same swap that rotation 2 performs.
        if (this.FlipY)
        {
          Util.Swap<Vector2D>(ref quad.V1.TextureUV, ref quad.V4.TextureUV);
          Util.Swap<Vector2D>(ref quad.V2.TextureUV, ref quad.V3.TextureUV);
        }
        else
        {
          Util.Swap<Vector2D>(ref quad.V1.TextureUV, ref quad.V2.TextureUV);
          Util.Swap<Vector2D>(ref quad.V3.TextureUV, ref quad.V4.TextureUV);
        }
      }
      else if (this.FlipY)
      {
        Util.Swap<Vector2D>(ref quad.V1.TextureUV, ref quad.V3.TextureUV);
        Util.Swap<Vector2D>(ref quad.V2.TextureUV, ref quad.V4.TextureUV);
      }
      switch (this.Rotation)
      {
        case 0:
          break;
        case 1:
          // Moves each UV one step around the cycle V1→V2→V4→V3→V1. Case 3 runs the inverse cycle.
          Vector2D textureUv = quad.V3.TextureUV;
          quad.V3.TextureUV = quad.V4.TextureUV;
          quad.V4.TextureUV = quad.V2.TextureUV;
          quad.V2.TextureUV = quad.V1.TextureUV;
          quad.V1.TextureUV = textureUv;
          break;
        case 2:
          Util.Swap<Vector2D>(ref quad.V1.TextureUV, ref quad.V4.TextureUV);
          Util.Swap<Vector2D>(ref quad.V2.TextureUV, ref quad.V3.TextureUV);
          break;
        case 3:
          Vector2D v1 = quad.V1.TextureUV;
          quad.V1.TextureUV = quad.V2.TextureUV;
          quad.V2.TextureUV = quad.V4.TextureUV;
          quad.V4.TextureUV = quad.V3.TextureUV;
          quad.V3.TextureUV = v1;
          break;
        default:
          // By this point the flips have already been applied to the quad passed by ref.
          throw new InvalidOperationException("Invalid decal rotation.");
      }
    }

    public static bool operator ==(Decal d1, Decal d2) => d1.Equals(d2);

    public static bool operator !=(Decal d1, Decal d2) => !d1.Equals(d2);
  }
}
