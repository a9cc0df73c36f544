/*
 * Builds a Vector2 channel from two float channels, taking X from one and Y from the other for
 * each particle in the batch.
 */
using Garvetix.Ships.Parts;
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
[SerialDerivedType(TypeName = "ConstructVector2")]
internal class ParticleConstructVector2 : BaseParticleDataUpdater {
	[Serialize(Optional = true)]
	[Editable(Name = "X (In, Float)")]
	public ParticleDataID DataXIn { get; set; } = ParticleDataID.Allocate("x");
	[Serialize(Optional = true)]
	[Editable(Name = "Y (In, Float)")]
	public ParticleDataID DataYIn { get; set; } = ParticleDataID.Allocate("y");
	/// <summary>
	/// This channel is only written, never read.
	/// </summary>
	[Serialize(Optional = true)]
	[Editable(Name = "Combined Output (Out, Vector2)")]
	public ParticleDataID DataOut { get; set; } = ParticleDataID.Allocate("vector2");


	/// <summary>
	/// All three channels are offset by the same startIndex, so element i of each belongs to the
	/// same particle. With x 3 and y -2, the output is (3, -2).
	/// </summary>
	protected unsafe override void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand) {
		var xData = ((float*)state.GetParticleData(DataXIn, ParticleDataType.Float)) + startIndex;
		var yData = ((float*)state.GetParticleData(DataYIn, ParticleDataType.Float)) + startIndex;
		var outData = ((Vector2*)state.GetParticleData(DataOut, ParticleDataType.Vector2)) + startIndex;
		
		for(int i = 0; i < count; i++) {
			outData[i] = new(xData[i], yData[i]);
		}
	}
}
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
