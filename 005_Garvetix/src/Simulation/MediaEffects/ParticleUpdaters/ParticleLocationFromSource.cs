/*
 * Sets every particle in the updated range to one source point. That point is the SourceLocation
 * from the MediaEffectParams on the data stack, or the world location of the SceneNode on the data
 * stack when SourceLocation is null.
 */
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	[SerialDerivedType(TypeName = "LocationFromSource")]
	internal class ParticleLocationFromSource : BaseParticleDataUpdater
	{
		[Serialize(Optional = true)]
		[Editable(Name = "Location (Out, Vector2)")]
		public ParticleDataID LocationOut { get; set; } = ParticleDataID.Allocate("location");

		protected override unsafe void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
		{
			// Offset by startIndex, so ptr[i] addresses particle startIndex + i.
			Vector2* ptr = (Vector2*)state.GetParticleData(this.LocationOut, ParticleDataType.Float2) + startIndex;
			MediaEffectParams mediaEffectParams = DataStack.Get<MediaEffectParams>();
			// The SceneNode is fetched only when SourceLocation has no value, because ?? evaluates
			// its right side lazily.
			Vector2 value = mediaEffectParams.SourceLocation ?? DataStack.Get<SceneNode>().WorldLocation;
			for (int i = 0; i < count; i++)
			{
				ptr[i] = value;
			}
		}

		protected override bool AllowMultithreading()
		{
			return false;
		}
	}
}
