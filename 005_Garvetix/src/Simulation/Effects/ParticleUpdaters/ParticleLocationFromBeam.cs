/*
 * Particle updater that places each particle in the range at a random point in a band along a
 * beam. The band starts at the origin, runs for the effect's BeamLength along x, and reaches
 * MaxDistFromBeam to either side on y. Random points come from the Rand property when it is set,
 * otherwise from App.Rand.
 */
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Simulation.Effects.ParticleUpdaters
{
	[SerializeContent(Explicit = true)]
	[ReflectiveEditable(Explicit = true)]
	[SerialDerivedType(TypeName = "LocationFromBeam")]
	class ParticleLocationFromBeam : BaseParticleDataUpdater
	{
		[Serialize(Optional = true)]
		[Editable(Name = "Location (Out, Vector2D)")]
		public ParticleDataID LocationOut { get; set; } = ParticleDataID.Allocate("location");

		[Serialize(Optional = true)]
		[Editable(Name = "Max Dist From Beam")]
		public float MaxDistFromBeam { get; set; } = 0;

		/// <summary>
		/// Not serialized or editable, so it can only be set from code.
		/// </summary>
		public Rand Rand { get; set; } = null;

		protected override unsafe void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
		{
			var effectParams = DataStack.Get<EffectParameters>();
			var rand = Rand ?? App.Rand;

			// Example: a length of 100 and a max distance of 5 give x from 0 to 100 and y from -5
			// to 5; with the default of 0 the band has no height and particles lie on the beam
			// line.
			var randArea = new Rect(0, -MaxDistFromBeam, effectParams.BeamLength, MaxDistFromBeam * 2);
			var locations = (Vector2D*)state.GetParticleData(LocationOut, ParticleDataType.Vector2D) + startIndex;
			for (int p = 0; p < count; p++)
			{
				locations[p] = rand.PointInRect(randArea);
			}
		}
	}
}
