/*
 * Shifts a float channel per particle by a step that repeats with the particle's index, which is
 * read from an integer channel.
 */
using Garvetix.Ships.Parts;
using Halfling.Particles.Updaters;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Random;
using Halfling.Serialization;
using System;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters;

[ReflectiveEditing(Explicit = true)]
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "OffsetByIndex")]
public class ParticleOffsetByIndex : BaseParticleDataUpdater {
	[Serialize(Optional = true)]
	[Editable(Name = "Data (In/Out, Float)")]
	public ParticleDataID DataInOut { get; set; } = ParticleDataID.Allocate("a");
	[Serialize(Optional = true)]
	[Editable(Name = "Index (In)")]
	public ParticleDataID IndexIn { get; set; } = ParticleDataID.Allocate("index");
	[Serialize(Optional = true)]
	[Editable]
	public float Offset { get; set; } = 1;
	/// <summary>
	/// Count is accepted as another serialized name for Modulus.
	/// </summary>
	[Serialize(Optional = true, AlternateAliases = ["Count"])]
	[Editable]
	public int Modulus { get; set; } = 2;

	protected unsafe override void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand) {
		var indices = ((int*)state.GetParticleData(IndexIn, ParticleDataType.Integer)) + startIndex;
		var values = (float*)(((int*)state.GetParticleData(DataInOut, ParticleDataType.Float)) + startIndex);

		for(int i = 0; i < count; i++) {
			var val = values[i];
			int loop = indices[i];
			// Takes the remainder of the index by Modulus: with Modulus 2 and Offset 1, indices 0,
			// 1, 2, 3 add 0, 1, 0, 1. A Modulus of 0 throws DivideByZeroException. A negative
			// index gives a negative remainder and so a negative step.
			loop %= Modulus;
			values[i] = val + (loop * Offset);
		}
	}
}

#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
