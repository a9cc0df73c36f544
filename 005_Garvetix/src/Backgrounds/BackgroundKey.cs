/*
 * Identifies one generated background by its style ID and seed. Value equality and the hash use
 * only these two serialized fields, and the operators delegate to Equals.
 */
using System;
using Garvetix.Data;
using Halfling.Serialization;

namespace Garvetix.Backgrounds;

[ReflectiveSerialization(Explicit = true)]
internal readonly struct BackgroundKey : IEquatable<BackgroundKey>
{
    [Serialize]
    public readonly ID<BackgroundStyleRules> Style;

    [Serialize]
    public readonly ulong Seed;

    public BackgroundKey(ID<BackgroundStyleRules> style, ulong seed)
    {
        Style = style;
        Seed = seed;
    }

    public bool Equals(BackgroundKey other)
    {
        return Style == other.Style && Seed == other.Seed;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        return obj is BackgroundKey key && Equals(key);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // Multiply-and-XOR combine: the style hash is scaled by the prime 397 before the XOR,
            // so swapped inputs rarely collide, and unchecked lets the multiply wrap instead of
            // throwing.
            return (Style.GetHashCode() * 397) ^ Seed.GetHashCode();
        }
    }

    public override string ToString()
    {
        return $"Style: {Style}, Seed: {Seed}";
    }

    public static bool operator ==(BackgroundKey bk1, BackgroundKey bk2)
    {
        return bk1.Equals(bk2);
    }

    public static bool operator !=(BackgroundKey bk1, BackgroundKey bk2)
    {
        return !bk1.Equals(bk2);
    }
}
