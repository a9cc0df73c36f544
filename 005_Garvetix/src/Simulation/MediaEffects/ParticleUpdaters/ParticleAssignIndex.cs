/*
 * Writes each particle's own position in the system into an integer channel, for updaters that
 * read an index.
 */
using Garvetix.Ships.Parts;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Serialization;
using System.Runtime.CompilerServices;
using Halfling.Particles.Updaters;
using Halfling.Random;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters;

[ReflectiveEditing(Explicit = true)]
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "AssignIndex")]
public class ParticleAssignIndex : BaseParticleDataUpdater {
	/// <summary>
	/// The alias lets serialized data name this field DataOut as well.
	/// </summary>
	[Serialize(Optional = true, AlternateAliases = ["DataOut"])]
	[Editable(Name = "Data (Out)")]
	public ParticleDataID IndexOut { get; set; } = ParticleDataID.Allocate("index");

	protected unsafe override void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand) {
		var outData = ((int*)state.GetParticleData(IndexOut, ParticleDataType.Integer)) + startIndex;
		// Stores startIndex plus i, the absolute index: a batch starting at 64 with count 3 writes
		// 64, 65, 66.
		for(int i = 0; i < count; i++) 
			outData[i] = i + startIndex;
	}
}
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
