/*
 * Copies the hit normal from the current media effect parameters into a Vector2 channel for every
 * particle in the batch.
 */
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Serialization;
using System.Runtime.CompilerServices;
using Halfling.Random;
using Halfling.Particles.Updaters;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters;

[ReflectiveEditing(Explicit = true)]
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "GetHitNormal")]
public class ParticleGetHitNormal : BaseParticleDataUpdater {
	[Serialize(Optional = true)]
	[Editable(Name = "Hit Normal (Out)")]
	public ParticleDataID HitNormalOut { get; set; } = ParticleDataID.Allocate("hit_normal");

	protected unsafe override void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand) {
		var normalOut = ((Vector2*)state.GetParticleData(HitNormalOut, ParticleDataType.Vector2)) + startIndex;
		var effect = DataStack.Get<MediaEffectParams>();
		// When the parameters carry no hit normal, nothing is written, so the channel keeps its
		// earlier values instead of getting zero.
		if(effect.HitNormal is Vector2 normal) {
			for(int i = 0; i < count; i++) normalOut[i] = normal;
		}
	}
}
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
