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
    /// All randomness comes from rand, so the same seed gives the same name.
    /// </summary>
    public abstract string GenerateName(Rand rand);
}
