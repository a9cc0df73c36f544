/*
 * Particle updater registered as "FpsCompensator" that names a location channel it both reads and
 * writes, carries an optional random source and opts out of multithreaded updating.
 */
using static Halfling.App;
using Halfling.Developer.Editing;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	[SerialDerivedType(TypeName = "FpsCompensator")]
	internal class ParticleFpsCompensator : BaseParticleDataUpdater
	{
		[Serialize(Optional = true)]
		[Editable(Name = "Location (In/Out, Vector2)")]
		public ParticleDataID LocationInOut { get; set; } = ParticleDataID.Allocate("location");

		/// <summary>
		/// Has no Serialize or Editable attribute, unlike the channel above, so it is set from code
		/// rather than from data.
		/// </summary>
		public Rand Rand { get; set; }

		protected override bool AllowMultithreading()
		{
			return false;
		}
	}
}
