/*
 * Particle updater that paints every particle in the given range with the crew uniform colour of
 * the ship of the crewman found on the data stack, or red when none is present. The colour is
 * looked up once per call and written straight into the colour buffer.
 */
using Garvetix.Ships.Crew;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Serialization;

namespace Garvetix.Simulation.Effects.ParticleUpdaters
{
	[SerializeContent(Explicit = true)]
	[ReflectiveEditable(Explicit = true)]
	[SerialDerivedType(TypeName = "CrewColor")]
	class ParticleCrewColor : BaseParticleDataUpdater
	{
		[Serialize(Optional = true)]
		[Editable(Name = "Color (Out, Color)")]
		public ParticleDataID ColorOut { get; set; } = ParticleDataID.Allocate("color");

		protected override unsafe void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
		{
			DataStack.TryGetValue(out Crewman crewman);
			var color = crewman?.Ship.Metadata.CrewUniformColor ?? Halfling.Graphics.Color.Red;

			// The pointer is offset by startIndex, so p counts from the start of the range.
			var colors = (Halfling.Graphics.Color*)state.GetParticleData(ColorOut, ParticleDataType.Color) + startIndex;
			for (int p = 0; p < count; p++)
			{
				colors[p] = color;
			}
		}
	}
}
