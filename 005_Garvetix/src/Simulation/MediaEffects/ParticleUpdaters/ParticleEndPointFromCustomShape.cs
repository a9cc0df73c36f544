/*
 * Writes an end point of the effect's custom shape into a Vector2 channel for each particle in the
 * batch.
 */
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Graphics;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Serialization;
using System;
using System.Runtime.CompilerServices;
using Halfling.Random;
using Halfling.Particles.Updaters;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters;

[ReflectiveEditing(Explicit = true)]
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "EndPointFromCustomShape")]
internal class ParticleEndPointFromCustomShape : BaseParticleDataUpdater {
	[Serialize(Optional = true)]
	[Editable(Name = "Closest Point (Out, Vector2)")]
	public ParticleDataID LocationOut { get; set; } = ParticleDataID.Allocate("locationOut");


	protected unsafe override void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand) {
		var source = DataStack.Get<MediaEffectParams>();
		// An effect without a custom shape cannot use this updater: its first batch throws.
		var customShape = source.CustomShape ?? throw new Exception("Custom shape not available.");

		var locOut = ((Vector2*)state.GetParticleData(LocationOut, ParticleDataType.Vector2)) + startIndex;

		for(int i = 0; i < count; i++) {
			// GetEndPoint is called once per particle rather than once per batch, so each particle
			// gets whatever the shape returns on that call.
			locOut[i] = customShape.GetEndPoint();
		}
	}

	/// <summary>
	/// Returns false, so the base updater is told not to multithread this one.
	/// </summary>
	protected override bool AllowMultithreading() => false;
}
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
