/*
 * Serialized list of child effect rules that one node plays together.
 */
using Halfling.Serialization;

namespace Garvetix.Simulation.MediaEffects;

[ReflectiveSerialization(Explicit = true)]
class MultiMediaEffectRules
{
    [Serialize(Alias = "")]
    public MediaEffectRules[] Effects;
}
