/*
 * Particle updater that adds the effect's inherited velocity to each particle's velocity in the
 * range. EffectParameters must be on the data stack. The value is added to the existing velocity
 * rather than replacing it, so a particle moving at (10,0) with an inherited (5,2) ends at (15,2).
 */
using Halfling.Developer.Editing;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Serialization;

namespace Garvetix.Simulation.Effects.ParticleUpdaters
{
	[SerializeContent(Explicit = true)]
	[ReflectiveEditable(Explicit = true)]
	[SerialDerivedType(TypeName = "InheritVelocity")]
	class ParticleInheritVelocity : BaseParticleDataUpdater
	{
		[Serialize(Optional = true)]
		[Editable(Name = "Velocity (In/Out, Vector2D)")]
		public ParticleDataID VelocityInOut { get; set; } = ParticleDataID.Allocate("velocity");

		protected override unsafe void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
		{
			var effectParams = DataStack.Get<EffectParameters>();
			var velocity = effectParams.InheritVelocity;

			var velocities = (Halfling.Geometry.Vector2D*)state.GetParticleData(VelocityInOut, ParticleDataType.Vector2D) + startIndex;
			for (int p = 0; p < count; p++)
			{
				velocities[p] += velocity;
			}
		}
	}
}
