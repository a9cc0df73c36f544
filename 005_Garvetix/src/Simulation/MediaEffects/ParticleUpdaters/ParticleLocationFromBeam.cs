/*
 * Writes a random Vector2 location into each particle of the given range, drawn from a rectangle
 * that starts at the origin, runs the beam length along X and reaches MaxDistFromBeam to either
 * side on Y; the beam length is read from MediaEffectParams on the DataStack at each update.
 */
using Halfling;
using Halfling.Serialization;
using Halfling.Developer.Editing;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Geometry;
using Halfling.Random;

namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters
{
	/// <summary>
	/// A particle data updater that places each particle at a random point
	/// within a strip along the length of a beam.
	/// </summary>
	[SerializeContent(Explicit=true)]
	[ReflectiveEditable(Explicit=true)]
	[SerialDerivedType(TypeName = "LocationFromBeam")]
	class ParticleLocationFromBeam : BaseParticleDataUpdater
	{
		[Serialize(Optional=true)]
		[Editable(Name = "Location (Out, Vector2)")]
		public ParticleDataID LocationOut { get; set; } = ParticleDataID.Allocate("location");

		/// <summary>
		/// Half-height of the strip: 3 gives Y between -3 and 3, and 0 puts every point on the X
		/// axis.
		/// </summary>
		[Serialize(Optional = true)]
		[Editable(Name = "Max Dist From Beam")]
		public float MaxDistFromBeam { get; set; }

		public Rand Rand { get; set; }

		protected override unsafe void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
		{
			var mediaParams = DataStack.Get<MediaEffectParams>();

			// With no Rand assigned, the shared App.Rand is used.
			var rand = Rand ?? App.Rand;

			var rect = new Rect
			{
				X = 0,
				Width = mediaParams.BeamLength,
				Y = -MaxDistFromBeam,
				Height = MaxDistFromBeam * 2
			};

			// Offsetting by startIndex makes loc[0] the first particle of this batch, so the loop
			// writes exactly count entries.
			var loc = (Vector2*)state.GetParticleData(LocationOut, ParticleDataType.Vector2) + startIndex;

			for (int i = 0; i < count; i++)
				loc[i] = rand.PointInRect(rect);
		}
	}
}
