/*
 * Name generator that returns an empty name every time, ignoring both the random source and the
 * length limit.
 */
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Generators.Names
{
    [SerialDerivedType(TypeName = "None")]
    [ReflectiveSerialization(Explicit = true)]
    [TrackMultipleReferences]
    internal class NoneNameGenerator : NameGenerator
    {
        public override string GenerateName(Rand rand, int maxLength) => "";
    }
}
