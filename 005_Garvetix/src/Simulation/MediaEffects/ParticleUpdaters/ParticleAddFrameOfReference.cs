/*
 * Particle updater, registered for serialization under the name "AddFrameOfReference", that names
 * the particle data channel holding velocity, which it reads and writes in place, and opts out of
 * multithreaded updating.
 */
using System.Runtime.CompilerServices;
using Garvetix.Ships.Crew;
using Garvetix.Simulation.MediaEffects;
using static Halfling.App;
using Halfling.Developer.Editing;
using Halfling.Graphics;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	[SerialDerivedType(TypeName = "AddFrameOfReference")]
	internal class ParticleAddFrameOfReference : BaseParticleDataUpdater
	{
		/// <summary>
		/// Defaults to the channel allocated under "velocity".
		/// </summary>
		[Serialize(Optional = true)]
		[Editable(Name = "Velocity (In/Out, Vector2)")]
		public ParticleDataID VelocityInOut { get; set; } = ParticleDataID.Allocate("velocity");

		protected override bool AllowMultithreading()
		{
			return false;
		}
	}
}
