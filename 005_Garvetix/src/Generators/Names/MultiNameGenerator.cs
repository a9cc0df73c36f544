/*
 * Joins name parts from SubGenerators in order. Each entry is included when a fresh draw from rand
 * does not exceed its Chance. Included parts are separated by single spaces. If no entry is
 * included, the name is empty.
 */
using System;
using System.Text;
using Halfling.Developer.Editing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Names;

[SerialDerivedType(TypeName = "Multi")]
[ReflectiveSerialization(Explicit = true)]
[TrackMultipleReferences]
internal class MultiNameGenerator : NameGenerator
{
    [Serialize]
    public readonly Entry[] SubGenerators;

    public override string GenerateName(Rand rand)
    {
        var sb = new StringBuilder();
        foreach (var entry in SubGenerators)
        {
            if (rand.Single() > entry.Chance) { continue; }
            // A space is added only between parts, so there is no leading or trailing space.
            if (sb.Length > 0) { sb.Append(' '); }
            sb.Append(entry.Generator.GenerateName(rand));
        }
        return sb.ToString();
    }

    public class Entry
    {
        public NameGenerator Generator;
        public float Chance;
    }
}
