using Halfling.Developer.Editing;
using Halfling.Serialization;

namespace Garvetix.Generators.Textures;

/// <summary>
/// Edge effects that are added to a sampled PerlinNoise value.
/// Useful for making things fade out at the edge of the image.
/// A value of 0 means no effect; the exponent shapes how the effect falls off
/// from its edge towards the opposite one.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
public class PerlinNoiseEdgeEffects
{
	#region Serializable Members

	/// <summary>
	/// All of these are required keys when read, unlike the optional EdgeEffects property that
	/// holds them.
	/// </summary>
	[Serialize]
	[Editable]
	public float LeftEdgeEffect;

	[Serialize]
	[Editable]
	public float RightEdgeEffect;

	[Serialize]
	[Editable]
	public float TopEdgeEffect;

	[Serialize]
	[Editable]
	public float BottomEdgeEffect;

	[Serialize]
	[Editable]
	public float LeftEdgeEffectExponent = 1.0f;

	[Serialize]
	[Editable]
	public float RightEdgeEffectExponent = 1.0f;

	[Serialize]
	[Editable]
	public float TopEdgeEffectExponent = 1.0f;

	[Serialize]
	[Editable]
	public float BottomEdgeEffectExponent = 1.0f;

	#endregion
}
