/*
 * Serialized rules for a random media effect: weighted options, each a group of effects, and
 * whether the choice uses the simulation's random generator.
 */
using Halfling.Serialization;

namespace Garvetix.Simulation.MediaEffects;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Random")]
class RandomMediaEffectRules : MediaEffectRules
{
    [Serialize]
    public EffectSet[] RandomOptions;

    [Serialize(Optional = true)]
    public bool Deterministic;


    public override MediaEffect CreateEffect(MultiMediaEffectNode node)
    {
        return new RandomMediaEffect(this, node) { Node = node };
    }


    [ReflectiveSerialization(Explicit = true)]
    public class EffectSet
    {
        [Serialize]
        public MultiMediaEffectRules MediaEffects;

        /// <summary>
        /// Relative weight; when every option keeps the default of 1, all options are equally
        /// likely.
        /// </summary>
        [Serialize(Optional = true)]
        public float RandomWeight = 1;
    }
}
