using Garvetix.Ships.Parts.Ftl;
using Halfling.Geometry;

namespace Garvetix.Game.SelectionStates;

/// <summary>
/// Value equality compares Rules by reference-or-Equals and Location; PartRect is left out of both
/// Equals and GetHashCode so the two stay consistent.
/// </summary>
internal struct PendingFtlDrive : IEquatable<PendingFtlDrive>
{
    public FtlDriveRules Rules;
    public Vector2 Location;
    public IntRect PartRect;

    public readonly bool Equals(PendingFtlDrive other)
    {
        return Equals(this.Rules, other.Rules) &&
               this.Location.Equals(ref other.Location);

        // No need to include PartRect because it's a calculated value based on the other members
    }

    public override readonly bool Equals(object obj)
    {
        return obj is PendingFtlDrive other && Equals(other);
    }

    public override readonly int GetHashCode()
    {
        // 397 is an odd multiplier that spreads the Rules hash before XOR, so swapped or equal
        // component hashes don't cancel to the same value; a null Rules hashes as 0.
        return ((this.Rules?.GetHashCode() ?? 0) * 397) ^ (this.Location.GetHashCode());

        // No need to include PartRect because it's a calculated value based on the other members
    }

    public static bool operator ==(PendingFtlDrive pfd1, PendingFtlDrive pfd2)
    {
        return pfd1.Equals(pfd2);
    }

    public static bool operator !=(PendingFtlDrive pfd1, PendingFtlDrive pfd2)
    {
        return !pfd1.Equals(pfd2);
    }
}
