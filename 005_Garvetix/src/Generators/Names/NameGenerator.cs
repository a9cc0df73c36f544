using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Generators.Names;

/// <summary>
/// Serialized data picks the concrete generator by its derived type name.
/// </summary>
[SerialBaseType(Explicit = true)]
[TrackMultipleReferences]
internal abstract class NameGenerator
{
    /// <summary>
    /// All randomness comes from rand, so the same seed gives the same name. A generator
    /// overrides this or <see cref="GenerateName(Rand, int)"/>; by default this is a name of
    /// any length.
    /// </summary>
    public virtual string GenerateName(Rand rand) => GenerateName(rand, int.MaxValue);

    /// <summary>
    /// A name of at most <paramref name="maxLength"/> characters; by default the name of
    /// <see cref="GenerateName(Rand)"/>, cut to that length.
    /// </summary>
    public virtual string GenerateName(Rand rand, int maxLength)
    {
        string name = GenerateName(rand);
        return name.Length > maxLength ? name.Substring(0, maxLength).TrimEnd() : name;
    }
}
