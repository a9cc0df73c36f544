/*
 * Fills a Vector2 channel with A and B in turn across particles, carrying the turn over from one
 * batch to the next.
 */
using Garvetix.Ships.Parts;
using Halfling.Developer.Editing;
using Halfling.Graphics;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Serialization;
using System.Runtime.CompilerServices;
using Halfling.Random;
using Halfling;
using Halfling.Particles.Updaters;

namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
[ReflectiveEditing(Explicit = true)]
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "AlternatingConstVector2")]
internal class ParticleAlternatingConstVector2 : BaseParticleDataUpdater {
	[Serialize(Optional = true)]
	[Editable(Name = "A (In, Vector2)")]
	public Vector2 Vector2A { get; set; }
	[Serialize(Optional = true)]
	[Editable(Name = "B (In, Vector2)")]
	public Vector2 Vector2B { get; set; }
	[Serialize(Optional = true)]
	[Editable(Name = "Output (Out, Vector2)")]
	public ParticleDataID DataOut { get; set; } = ParticleDataID.Allocate("vector2");

	/// <summary>
	/// Holds one flag per key, weakly, so an entry goes once its key is collected. The key is the
	/// hit part, or this updater when there is none.
	/// </summary>
	static readonly ConditionalWeakTable<object, Wrapper<bool>> s_alternators = new();

	protected unsafe override void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand) {
		var outData = ((Vector2*)state.GetParticleData(DataOut, ParticleDataType.Vector2)) + startIndex;
		var source = DataStack.Get<MediaEffectParams>();
		var alternator = s_alternators.GetValue(source.HitPart ?? (object)this, _ => new(false));
		var current = alternator.Value;
		// A new flag starts false, so a fresh batch of three gets B, A, B, and the next batch for
		// the same key starts with A.
		for(int i = 0; i < count; i++) {
			outData[i] = current ? Vector2A : Vector2B;
			current = !current;
		}
		alternator.Value = current;
	}
}
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
