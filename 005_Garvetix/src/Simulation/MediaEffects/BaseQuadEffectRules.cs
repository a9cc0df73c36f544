using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Simulation.MediaEffects;

/// <summary>
/// Rules of an effect that draws one quad with a material (see <see cref="BaseQuadEffect{TQuad}"/>):
/// it fades in, holds, and fades out (a continuous play holds until it is ended), in a media
/// effect bucket.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal abstract class BaseQuadEffectRules : MediaEffectRules
{
	[Serialize]
	public IMaterial Material;

	[Serialize(Optional = true)]
	public Time FadeInTime;

	[Serialize(Optional = true)]
	public Time HoldTime;

	[Serialize(Optional = true)]
	public Time FadeOutTime;

	[Serialize(Optional = true)]
	public MediaEffectBucket Bucket;

	/// <summary>
	/// Makes the effect for <paramref name="node"/>, reading <paramref name="parameters"/>.
	/// </summary>
	public abstract MediaEffect CreateEffect(MultiMediaEffectNode node, MediaEffectParams parameters);

	public sealed override MediaEffect CreateEffect(MultiMediaEffectNode node) => CreateEffect(node, node.Parameters);
}
