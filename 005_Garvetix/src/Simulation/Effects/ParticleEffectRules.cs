/*
 * Serialized rules for one particle effect. They hold the particle system and emitter definitions,
 * the render bucket choices, and optional gating and scaling settings that ParticleEffect reads;
 * CreateGameEffect builds that effect from these rules.
 */
using Halfling.Particles;
using Halfling.Scene2D;
using Halfling.Scene2D.Particles;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.Effects
{
	/// <summary>
	/// Simulation-side representation of a ParticleSystemDef.
	/// </summary>
	[SerializeContent(Explicit = true)]
	[SerialDerivedType(TypeName = "Particles")]
	class ParticleEffectRules : SimEffectRules
	{
		[Serialize] public ParticleSystemDef Def;
		[Serialize] public ParticleEmitterDef EmitterDef;

		[Serialize] public EffectBucket Bucket;
		/// <summary>
		/// Used only when the parameters carry IsPenetrating; if unset, Bucket applies instead.
		/// </summary>
		[Serialize(Optional = true)] public EffectBucket? PenetratingBucket;

		public override SimEffect CreateGameEffect(EffectParameters parameters) => new ParticleEffect(this, parameters);

		[Serialize(Optional = true)] public bool DontEmitWhenOffScreen = true;

		/// <summary>
		/// World-unit margin added around the view rectangles, and the radius of the sight-circle
		/// check for point emitters.
		/// </summary>
		[Serialize(Optional = true)] public float DontEmitWhenOffScreenSizeInflate = 5f;
		[Serialize(Optional = true)] public float MinIntensity = 0f;
		/// <summary>
		/// The default of float.MaxValue means camera zoom effectively never blocks emission.
		/// </summary>
		[Serialize(Optional = true)] public float MaxEmissionZoom = float.MaxValue;
		[Serialize(Optional = true)] public bool IsFancy = false;

		[Serialize(Optional = true)] public ParticleEffectSharing Sharing = ParticleEffectSharing.None;


		[Serialize(Optional = true)] public bool UseBeamForOffScreenCheck = false;

		[Serialize(Optional = true)] public bool ScaleEmissionWithIntensity = false;
		[Serialize(Optional = true)] public bool ScaleEmissionWithBeamLength = false;

		public EffectBucket GetBucket(EffectParamFlags flags)
		{
			if ((flags & EffectParamFlags.IsPenetrating) != 0)
				return PenetratingBucket ?? Bucket;
			return Bucket;
		}
	}
}
