/*
 * Particle updater that sets every particle's scale in the range to the effect intensity times
 * ScaleFactor, so an intensity of 0.5 with a factor of 2 gives a scale of 1. The value is computed
 * once per call from the EffectParameters on the data stack and overwrites the existing scales.
 */
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Serialization;

namespace Garvetix.Simulation.Effects.ParticleUpdaters
{
	[SerializeContent(Explicit = true)]
	[ReflectiveEditable(Explicit = true)]
	[SerialDerivedType(TypeName = "ScaleFromIntensity")]
	class ParticleScaleFromIntensity : BaseParticleDataUpdater
	{
		[Serialize(Optional = true)]
		[Editable(Name = "Scale (Out, Float)")]
		public ParticleDataID ScaleOut { get; set; } = ParticleDataID.Allocate("scale");

		[Serialize(Optional = true)]
		[Editable(Name = "Scale Factor")]
		public float ScaleFactor { get; set; } = 1.0f;

		protected override unsafe void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
		{
			var effectParams = DataStack.Get<EffectParameters>();
			var scale = effectParams.Intensity * ScaleFactor;

			// int and float are both 4 bytes, so the offset taken through int* reaches the same
			// element that float* would.
			var scales = (float*)((int*)state.GetParticleData(ScaleOut, ParticleDataType.Float) + startIndex);
			for (int p = 0; p < count; p++)
			{
				scales[p] = scale;
			}
		}
	}
}
