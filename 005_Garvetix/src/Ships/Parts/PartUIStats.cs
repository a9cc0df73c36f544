/*
 * Holds a minimum, ideal and provided amount for display. Componentwise addition and subtraction
 * let these figures be added together and taken back out. Each field is optional in data and
 * defaults to zero.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts;

[ReflectiveSerialization(Explicit = true)]
internal struct PartUIStats {
    [Serialize(Optional = true)] public float Min;
    [Serialize(Optional = true)] public float Ideal;
    [Serialize(Optional = true)] public float Provided;
    public PartUIStats(float min, float ideal, float provided) {
        Min = min;
        Ideal = ideal;
        Provided = provided;
    }
    /// <summary>
    /// Example: (1, 2, 3) + (0.5, 1, 0) gives (1.5, 3, 3).
    /// </summary>
    public static PartUIStats operator +(PartUIStats stats1, PartUIStats stats2) {
        PartUIStats stats;
        stats.Min = stats1.Min + stats2.Min;
        stats.Ideal = stats1.Ideal + stats2.Ideal;
        stats.Provided = stats1.Provided + stats2.Provided;
        return stats;
    }
    public static PartUIStats operator -(PartUIStats stats1, PartUIStats stats2) {
        PartUIStats stats;
        stats.Min = stats1.Min - stats2.Min;
        stats.Ideal = stats1.Ideal - stats2.Ideal;
        stats.Provided = stats1.Provided - stats2.Provided;
        return stats;
    }
}
