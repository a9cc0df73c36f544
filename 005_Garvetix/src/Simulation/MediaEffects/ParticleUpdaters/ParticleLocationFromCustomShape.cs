/*
 * Places each particle in the updated range at its own random point inside the custom shape
 * carried by the MediaEffectParams on the data stack.
 */
using Halfling;
using static Halfling.App;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	[SerialDerivedType(TypeName = "LocationFromCustomShape")]
	internal class ParticleLocationFromCustomShape : BaseParticleDataUpdater
	{
		[Serialize(Optional = true)]
		[Editable(Name = "Location (Out, Vector2)")]
		public ParticleDataID LocationOut { get; set; } = ParticleDataID.Allocate("location");

		public Rand Rand { get; set; }

		protected override unsafe void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
		{
			// Uses Get rather than TryGetValue, so unlike the crew colour updater there is no
			// fallback path when the parameters are absent.
			MediaEffectParams mediaEffectParams = DataStack.Get<MediaEffectParams>();
			ICustomEffectShape customShape = mediaEffectParams.CustomShape;
			// An unset Rand falls back to the shared App.Rand.
			Rand rand = this.Rand ?? App.Rand;
			Vector2* ptr = (Vector2*)state.GetParticleData(this.LocationOut, ParticleDataType.Float2) + startIndex;
			for (int i = 0; i < count; i++)
			{
				// One GetRandomPoint call per particle, so the particles scatter independently.
				ptr[i] = customShape.GetRandomPoint(rand);
			}
		}

		protected override bool AllowMultithreading()
		{
			return false;
		}
	}
}
