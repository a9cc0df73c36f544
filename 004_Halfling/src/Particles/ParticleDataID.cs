using System;
using System.Collections.Generic;

namespace Halfling.Particles;

/// <summary>
/// Names one per-particle data stream ("location", "velocity", ...). IDs are handed out once per
/// name for the whole process, so equal names give equal IDs in every particle system.
/// </summary>
public readonly struct ParticleDataID : IEquatable<ParticleDataID>
{
    private static readonly object s_lock = new object();
    private static readonly Dictionary<string, int> s_indexByName = new Dictionary<string, int> { [""] = 0 };
    private static readonly List<string> s_names = new List<string> { "" };

    private ParticleDataID(int index)
    {
        Index = index;
    }

    /// <summary>
    /// A small number unique to the name; the default ID (index 0) names the unnamed stream.
    /// </summary>
    public int Index { get; }

    public string Name
    {
        get
        {
            lock (s_lock)
                return s_names[Index];
        }
    }

    /// <summary>
    /// Returns the ID of the stream with this name, giving the name a new ID the first time.
    /// </summary>
    public static ParticleDataID Allocate(string name)
    {
        if (name == null) throw new ArgumentNullException(nameof(name));
        lock (s_lock)
        {
            if (!s_indexByName.TryGetValue(name, out int index))
            {
                index = s_names.Count;
                s_names.Add(name);
                s_indexByName.Add(name, index);
            }
            return new ParticleDataID(index);
        }
    }

    public bool Equals(ParticleDataID other) => Index == other.Index;
    public override bool Equals(object? obj) => obj is ParticleDataID other && Equals(other);
    public override int GetHashCode() => Index;
    public override string ToString() => Name;

    public static bool operator ==(ParticleDataID a, ParticleDataID b) => a.Index == b.Index;
    public static bool operator !=(ParticleDataID a, ParticleDataID b) => a.Index != b.Index;
}
