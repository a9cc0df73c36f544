/*
 * Builds a name of exactly Length characters, each picked at random, with repeats allowed, from
 * AvailableCharacters.
 */
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Generators.Names
{
    [SerialDerivedType(TypeName = "CharacterSequence")]
    [ReflectiveSerialization(Explicit = true)]
    [TrackMultipleReferences]
    internal class CharacterSequenceNameGenerator : NameGenerator
    {
        [Serialize]
        public readonly string AvailableCharacters;

        [Serialize]
        public readonly int Length;

        public override string GenerateName(Rand rand, int maxLength)
        {
            if (rand is null)
                throw new ArgumentNullException(nameof(rand));

            // The builder comes from a pool and is returned by the using declaration when the
            // method exits, so the text is taken out with ToString before then.
            using var name = TempStringBuilder.Alloc(out var str);

            for (int i = 0; i < Length; i++)
            {
                int rndMemberIndex = rand.Int32(0, AvailableCharacters.Length - 1);
                str.Append(AvailableCharacters[rndMemberIndex]);
            }

            return str.ToString();
        }
    }
}
