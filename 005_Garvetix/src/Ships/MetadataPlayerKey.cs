/*
 * A two-integer value key that compares and hashes by both Index and SubIndex, so it works as a
 * dictionary or set key. It prints as "MetadataPlayerKey { Index = 1, SubIndex = 2 }" and
 * deconstructs into its two values.
 */
using System;
using System.Collections.Generic;

namespace Garvetix.Ships;

internal struct MetadataPlayerKey : IEquatable<MetadataPlayerKey>
{
    public MetadataPlayerKey(int Index, int SubIndex)
    {
        this.Index = Index;
        this.SubIndex = SubIndex;
    }

    /// <summary>
    /// Both setters are public, so a key stored in a hash-based collection must not be changed, or
    /// its hash will no longer match.
    /// </summary>
    public int Index { readonly get; set; }

    public int SubIndex { readonly get; set; }

    public readonly override string ToString()
    {
        System.Text.StringBuilder builder = new();
        builder.Append("MetadataPlayerKey");
        builder.Append(" { ");
        // PrintMembers always returns true, so a space always comes before the closing brace.
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private readonly bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Index = ");
        builder.Append(Index.ToString());
        builder.Append(", SubIndex = ");
        builder.Append(SubIndex.ToString());
        return true;
    }

    public static bool operator !=(MetadataPlayerKey left, MetadataPlayerKey right)
    {
        return !(left == right);
    }

    public static bool operator ==(MetadataPlayerKey left, MetadataPlayerKey right)
    {
        return left.Equals(right);
    }

    public readonly override int GetHashCode()
    {
        // Only Index is scaled, so (1, 2) and (2, 1) hash differently. For Index 0 and SubIndex 5
        // the hash is 5.
        return EqualityComparer<int>.Default.GetHashCode(Index) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(SubIndex);
    }

    public readonly override bool Equals(object obj)
    {
        // A null or differently typed object compares unequal.
        return obj is MetadataPlayerKey key && Equals(key);
    }

    public readonly bool Equals(MetadataPlayerKey other)
    {
        return EqualityComparer<int>.Default.Equals(Index, other.Index) && EqualityComparer<int>.Default.Equals(SubIndex, other.SubIndex);
    }

    public readonly void Deconstruct(out int Index, out int SubIndex)
    {
        Index = this.Index;
        SubIndex = this.SubIndex;
    }
}
