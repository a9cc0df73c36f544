using System;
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

	/// <summary>
	/// Adds each edge's effect at the normalized point (<paramref name="u"/>, <paramref name="v"/>),
	/// both in [0, 1]: the full effect on its own edge, none on the opposite edge, and between
	/// them the distance from the opposite edge raised to the edge's exponent. For example, a left
	/// effect of -1 with exponent 2 takes 0.25 off a value at u = 0.5.
	/// </summary>
	public void ModifyValue(ref float value, float u, float v)
	{
		if (LeftEdgeEffect != 0)
			value += LeftEdgeEffect * MathF.Pow(1 - u, LeftEdgeEffectExponent);
		if (RightEdgeEffect != 0)
			value += RightEdgeEffect * MathF.Pow(u, RightEdgeEffectExponent);
		if (TopEdgeEffect != 0)
			value += TopEdgeEffect * MathF.Pow(1 - v, TopEdgeEffectExponent);
		if (BottomEdgeEffect != 0)
			value += BottomEdgeEffect * MathF.Pow(v, BottomEdgeEffectExponent);
	}
}
