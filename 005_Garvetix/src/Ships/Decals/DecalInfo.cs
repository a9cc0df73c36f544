/*
 * Pairs a Decal with the DecalLayer it belongs to. Both are serialized, and equality and hashing
 * treat the pair as one value.
 */
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Decals
{
  [ReflectiveSerialization(Explicit = true)]
  internal struct DecalInfo : IEquatable<DecalInfo>
  {
    [Serialize]
    public DecalLayer Layer;
    [Serialize]
    public Decal Decal;

    public DecalInfo(DecalLayer layer, Decal decal)
    {
      this.Layer = layer;
      this.Decal = decal;
    }

    public bool Equals(DecalInfo other) => this.Layer == other.Layer && this.Decal.Equals(other.Decal);

    public override bool Equals(object obj)
    {
      bool flag;
      if (obj is DecalInfo di1)
      {
        flag = this.Equals(di1);
      }
      else
      {
        flag = false;
      }
      return flag;
    }

    /// <summary>
    /// Uses the layer's integer value times 397, xored with the decal's own hash.
    /// </summary>
    public override int GetHashCode() => (int) this.Layer * 397 ^ this.Decal.GetHashCode();

    public static bool operator ==(DecalInfo di1, DecalInfo di2) => di1.Equals(di2);

    public static bool operator !=(DecalInfo di1, DecalInfo di2) => !di1.Equals(di2);
  }
}
