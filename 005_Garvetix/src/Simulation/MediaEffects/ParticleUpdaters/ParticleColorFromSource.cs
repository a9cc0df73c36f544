/*
 * Paints every particle in a batch with one colour: the one in the media effect parameters. A hit
 * given a colour therefore yields particles of that colour.
 */
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Graphics;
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
[SerialDerivedType(TypeName = "ColorFromSource")]
internal class ParticleColorFromSource : BaseParticleDataUpdater {
	[Serialize(Optional = true)]
	[Editable(Name = "Color (Out, Color)")]
	public ParticleDataID ColorOut { get; set; } = ParticleDataID.Allocate("color");


	protected unsafe override void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand) {
		var colorData = ((Color*)state.GetParticleData(ColorOut, ParticleDataType.Color)) + startIndex;
		// The parameters are taken from DataStack, not from the arguments. The colour is read once
		// and copied to each particle in the range.
		var source = DataStack.Get<MediaEffectParams>();
		var color = source.Color;
		for(int i = 0; i < count; i++) colorData[i] = color;
	}
	/// <summary>
	/// Returns false to the base updater's multithreading check.
	/// </summary>
	protected override bool AllowMultithreading() => false;
}
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
