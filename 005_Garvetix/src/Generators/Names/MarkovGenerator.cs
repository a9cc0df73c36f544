/*
 * Generates names by extending a character Markov chain until it yields '\0', then capitalising
 * the first letter. Whole names are rejected and rebuilt until one meets the length limits and the
 * limit on consecutive consonants.
 */
using System;
using System.Text;
using Halfling.Generation;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Names;

[SerialDerivedType(TypeName = "Markov")]
[ReflectiveSerialization(Explicit = true)]
[TrackMultipleReferences]
internal class MarkovGenerator : NameGenerator
{
    [Serialize]
    public readonly MarkovChain<char> MarkovChain;
    [Serialize]
    public readonly int MinLength;
    [Serialize]
    public readonly int MaxLength;
    [Serialize]
    public readonly int MaxConsecutiveConsonants;

    public override string GenerateName(Rand rand)
    {
        if (rand == null) { throw new ArgumentNullException(nameof(rand)); }

        string name;
        // Each rejected attempt uses up values from rand. The accepted name therefore depends on
        // how many attempts came before it.
        do
        {
            var sb = new StringBuilder();
            char nextChar;
            // The chain gets the characters built so far as its context. '\0' marks the end of the
            // name and is never appended.
            while ((nextChar = MarkovChain.GetNextValue(sb, rand)) != '\0') { sb.Append(nextChar); }
            sb[0] = char.ToUpper(sb[0]);
            name = sb.ToString();
        } while (!ValidateWord(name));
        return name;
    }

    private bool ValidateWord(string word)
    {
        if (word.Length < MinLength || word.Length > MaxLength) { return false; }
        int consecutiveConsonants = 0;
        foreach (char c in word)
        {
            // Any character other than the ten listed vowels counts as a consonant, including 'y',
            // spaces and digits. For example, with MaxConsecutiveConsonants 2, "Strab" fails at
            // 'r', the third consonant in a row.
            if (IsConsonant(c))
            {
                consecutiveConsonants++;
                if (consecutiveConsonants > MaxConsecutiveConsonants) { return false; }
            }
            else { consecutiveConsonants = 0; }
        }
        return true;
    }
    private static bool IsConsonant(char c) => c switch
    {
        'A' or 'E' or 'I' or 'O' or 'U' or 'a' or 'e' or 'i' or 'o' or 'u' => false,
        _ => true
    };
}
