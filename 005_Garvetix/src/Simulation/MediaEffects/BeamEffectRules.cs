/*
 * Serialized settings for a beam: sprite and bucket, fade timing, extra length, fidelity flags,
 * fade targets, length speeds and intensity mappings. BeamEffect reads them each frame, and
 * CreateEffect builds a beam bound to a node.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Serialization;
using System;

namespace Garvetix.Simulation.MediaEffects;

/// <summary>
/// Explicit mode: only fields marked Serialize are read. Optional ones may be left out of the data.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Beam")]
class BeamEffectRules : MediaEffectRules
{
	#region components
	[Serialize]
	public ISprite BeamSprite;

	[Serialize]
	public MediaEffectBucket Bucket;
	#endregion

	#region timing
	/// <summary>
	/// One-shots run these three in order. Continuous play skips HoldTime and waits for
	/// EndContinuous.
	/// </summary>
	[Serialize(Optional = true)]
	public float FadeInTime;

	[Serialize(Optional = true)]
	public float HoldTime;

	[Serialize(Optional = true)]
	public float FadeOutTime;
	#endregion

	#region extensiveness
	[Serialize(Optional = true)]
	public float ExtraBeginLength;

	[Serialize(Optional = true)]
	public float ExtraEndLength;

	[Serialize(Optional = true)]
	public Angle ExtraEndArc;
	#endregion

	#region fidelity
	/// <summary>
	/// Both false plays at either setting. Both true never plays.
	/// </summary>
	[Serialize(Optional = true)]
	public bool IsFancy;

	[Serialize(Optional = true)]
	public bool IsSimple;
	#endregion

	#region rendering
	[Serialize(Optional = true)]
	public bool CaptureBackBuffer;
	#endregion

	#region fading
	/// <summary>
	/// Colours lerp toward white during fade-in and away from it during fade-out.
	/// </summary>
	[Serialize(Optional = true)]
	public Color FadeFromColor = Color.TransparentWhite;

	[Serialize(Optional = true)]
	public Color FadeToColor = Color.TransparentWhite;

	[Serialize(Optional = true)]
	public float FadeFromThicknessScale = 1;

	[Serialize(Optional = true)]
	public float FadeToThicknessScale = 1;

	[Serialize(Optional = true)]
	public float FadeFromLengthScale = 1;

	[Serialize(Optional = true)]
	public float FadeToLengthScale = 1;

	/// <summary>
	/// Units per second. Infinity snaps the length to its target.
	/// </summary>
	[Serialize(Optional = true)]
	public float LengthIncreaseSpeed = float.PositiveInfinity;

	[Serialize(Optional = true)]
	public float LengthDecreaseSpeed = float.PositiveInfinity;
	#endregion

	#region mapping
	/// <summary>
	/// Looked up by absolute intensity with an unclamped lerp, so intensities outside the range's
	/// span extrapolate.
	/// </summary>
	[Serialize(Optional = true)]
	public Range<float> AlphaOverIntensity = 1;

	[Serialize(Optional = true)]
	public Range<float> ThicknessOverIntensity = 1;

	[Serialize(Optional = true)]
	public Range<float> SpeedOverIntensity = 1;

	[Serialize(Optional = true)]
	public float IntensityExponent = 1;

	/// <summary>
	/// Applied after IntensityExponent.
	/// </summary>
	[Serialize(Optional = true)]
	public Range<float> ClampIntensity = new(0, 1);
	#endregion

	public override MediaEffect CreateEffect(MultiMediaEffectNode node)
	{
		BeamEffect effect = new(this);
		effect.Node = node;
		return effect;
	}
}
