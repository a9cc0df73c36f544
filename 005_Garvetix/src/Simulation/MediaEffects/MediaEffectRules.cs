/*
 * Abstract base for serialized effect rules. It holds an optional buffable delay and an intensity
 * flag, and each subclass creates its own effect.
 */
using Garvetix.Ships.Buffs;
using Halfling.Scene2D;
using Halfling.Serialization;

namespace Garvetix.Simulation.MediaEffects;

[ReflectiveSerialization(Explicit = true)]
[SerialBaseType(Explicit = true, ValueFieldName = "")]
abstract class MediaEffectRules
{
	[Serialize(Optional = true)]
	public BuffableTime Delay;

	[Serialize(Optional = true)]
	public bool IgnoreIntensity;

	public abstract MediaEffect CreateEffect(MultiMediaEffectNode node);
}
