/*
 * Turns each particle's rotation toward its direction of travel, as a particle updater read from
 * serialized effect data.
 */
using Halfling;
using Halfling.Particles.Updaters;
using Garvetix.Ships.Parts;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Random;
using Halfling.Serialization;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters;

[ReflectiveEditing(Explicit = true)]
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "AlignToVelocity")]
internal class ParticleAlignToVelocity : BaseParticleDataUpdater {
	[Serialize(Optional = true)]
	[Editable(Name = "Velocity (In, Vector2)")]
	public ParticleDataID VelocityIn { get; set; } = ParticleDataID.Allocate("velocity");
	[Serialize(Optional = true)]
	[Editable(Name = "Rotation (In/Out, Angle)")]
	public ParticleDataID RotationInOut { get; set; } = ParticleDataID.Allocate("rot");

	protected unsafe override void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand) {
		var velocities = ((Vector2*)state.GetParticleData(VelocityIn, ParticleDataType.Vector2)) + startIndex;
		// The float channel is stepped through an int pointer. Both types are four bytes, so the
		// offset by startIndex lands on the same element.
		var rotations = (float*)(((int*)state.GetParticleData(RotationInOut, ParticleDataType.Float)) + startIndex);

		for(int i = 0; i < count; i++) {
			// Normalizes first, then adds the Atan2 angle to the stored rotation rather than
			// replacing it. Any rotation already in the channel stays as an offset, so a velocity
			// of (0, 1) adds a quarter turn.
			var velocity = velocities[i].Normalize();
			var rotRef = rotations + i;
			*rotRef += Mathx.Atan2(velocity.Y, velocity.X);
		}
	}
}

#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
