/*
 * Declares a location input channel and a light normal output channel as particle data IDs, both
 * serializable and shown in the editor. The class adds no per-particle update code of its own.
 */
using Garvetix.Ships.Parts;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Serialization;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters;

[ReflectiveEditing(Explicit = true)]
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ParticleLightNormal")]
internal class ParticleLightNormal : BaseParticleDataUpdater {
	[Serialize(Optional = true)]
	[Editable(Name = "Location (In, Vector2)")]
	public ParticleDataID LocationIn { get; set; } = ParticleDataID.Allocate("location");
	[Serialize(Optional = true)]
	[Editable(Name = "Light Normal (Out, Vector3)")]
	public ParticleDataID LightNormalOut { get; set; } = ParticleDataID.Allocate("light_normal");
}
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
