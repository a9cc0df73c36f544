/*
 * Pairs a Decal with the DecalLayer it belongs to, so both serialize together. Two values are
 * equal only when the layer and every decal field match.
 */
using System;
using Halfling.Serialization;

namespace Garvetix.Ships.Paint;

[ReflectiveSerialization(Explicit = true)]
internal struct DecalInfo : IEquatable<DecalInfo>
{
    [Serialize]
    public DecalLayer Layer;

    [Serialize]
    public Decal Decal;

    public DecalInfo(DecalLayer layer, Decal decal)
    {
        Layer = layer;
        Decal = decal;
    }

    public readonly bool Equals(DecalInfo other)
        => Layer == other.Layer && Decal.Equals(other.Decal);

    public override readonly bool Equals(object? obj)
    {
        return obj is DecalInfo other && Equals(other);
    }

    public override readonly int GetHashCode()
    {
        // The layer's integer value is multiplied by 397 and xored with the decal's hash.
        return ((int)Layer * 397) ^ Decal.GetHashCode();
    }

    public static bool operator ==(DecalInfo di1, DecalInfo di2) => di1.Equals(di2);

    public static bool operator !=(DecalInfo di1, DecalInfo di2) => !(di1 == di2);
}
