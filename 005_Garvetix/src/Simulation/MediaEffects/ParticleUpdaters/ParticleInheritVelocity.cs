/*
 * Particle updater registered as "InheritVelocity" that names the velocity channel it reads and
 * writes in place and opts out of multithreaded updating. Its only configurable setting is that
 * channel, which defaults to "velocity".
 */
using Garvetix.Simulation.MediaEffects;
using Halfling.Developer.Editing;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	[SerialDerivedType(TypeName = "InheritVelocity")]
	internal class ParticleInheritVelocity : BaseParticleDataUpdater
	{
		[Serialize(Optional = true)]
		[Editable(Name = "Velocity (In/Out, Vector2)")]
		public ParticleDataID VelocityInOut { get; set; } = ParticleDataID.Allocate("velocity");

		protected override bool AllowMultithreading()
		{
			return false;
		}
	}
}
