/*
 * Serialized settings for a particle media effect: which particle system and emitter to use, where
 * it renders, and the conditions under which it may emit. CreateEffect builds a ParticleEffect
 * bound to a node, and GetBucket picks the render bucket.
 */
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Simulation.MediaEffects;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Particles")]
class ParticleEffectRules : MediaEffectRules
{
    [Serialize]
    public ParticleSystemDef Def;

    [Serialize]
    public ParticleEmitterDef EmitterDef;

    [Serialize]
    public MediaEffectBucket Bucket;

    [Serialize(Optional = true)]
    public bool UseRealTime;

    /// <summary>
    /// When set, replaces Bucket for penetrating effects.
    /// </summary>
    [Serialize(Optional = true)]
    public MediaEffectBucket? PenetratingBucket;


    //
    // Fanciness
    //

    [Serialize(Optional = true)]
    public bool DontEmitWhenOffScreen = true;

    /// <summary>
    /// Grows the view rectangles on every side, and serves as the sight circle radius in the
    /// off-screen check.
    /// </summary>
    [Serialize(Optional = true)]
    public float DontEmitWhenOffScreenSizeInflate = 5;

    /// <summary>
    /// Defaults to float.MaxValue, so by default zoom never stops emission.
    /// </summary>
    [Serialize(Optional = true)]
    public float MaxEmissionZoom = float.MaxValue;

    [Serialize(Optional = true)]
    public float MinIntensity;

    [Serialize(Optional = true)]
    public bool IsFancy;

    [Serialize(Optional = true)]
    public bool IsSimple;

    [Serialize(Optional = true, ReadContentOnly = true)]
    public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.All);


    /// <summary>
    /// Defaults to the enum's zero value. ParticleEffect handles only None and Global, and throws
    /// for any other value.
    /// </summary>
    [Serialize(Optional = true)]
    public ParticleEffectSharing Sharing;

    [Serialize(Optional = true)]
    public bool UnsharedRenderInWorldSpace;

    [Serialize(Optional = true)]
    public bool UseCustomShapeForOffScreenCheck;

    [Serialize(Optional = true)]
    public bool ScaleEmissionWithIntensity;

    [Serialize(Optional = true)]
    public bool ScaleEmissionWithBeamLength;

    [Serialize(Optional = true)]
    public bool CaptureBackBuffer;


    public override MediaEffect CreateEffect(MultiMediaEffectNode node)
    {
        return new ParticleEffect(this) { Node = node };
    }


    /// <summary>
    /// Example: with PenetratingBucket set, penetrating parameters pick it and all others pick
    /// Bucket; without it, Bucket is always used.
    /// </summary>
    public MediaEffectBucket GetBucket(MediaEffectParams fxParams)
    {
        if (PenetratingBucket != null)
            return fxParams.IsPenetrating ? PenetratingBucket.Value : Bucket;
        return Bucket;
    }
}
