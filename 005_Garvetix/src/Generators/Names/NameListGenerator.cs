/*
 * Returns one entry of Names chosen by rand, so names only ever come from this fixed list.
 */
using Halfling.Developer.Editing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Names;

[SerialDerivedType(TypeName = "NameList")]
[ReflectiveSerialization(Explicit = true)]
[TrackMultipleReferences]
internal class NameListGenerator : NameGenerator
{
    [Serialize]
    public readonly string[] Names;

    public override string GenerateName(Rand rand) => rand.SelectElement(Names);
}
