/*
 * Paints every particle in the updated range with one colour: the displayed colour of the role of
 * the CrewSoul found on the data stack.
 */
using Garvetix.Crew;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using static Halfling.App;
using Halfling.Developer.Editing;
using Halfling.Graphics;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	[SerialDerivedType(TypeName = "CrewColor")]
	internal class ParticleCrewColor : BaseParticleDataUpdater
	{
		[Serialize(Optional = true)]
		[Editable(Name = "Color (Out, Color)")]
		public ParticleDataID ColorOut { get; set; } = ParticleDataID.Allocate("color");

		/// <summary>
		/// The colour is looked up once per call. The pointer is advanced by startIndex, so ptr[i]
		/// is particle startIndex + i, and a count of zero writes nothing.
		/// </summary>
		protected override unsafe void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
		{
			// Without a crew soul on the data stack, or without a role, the colour falls back to
			// red.
			DataStack.TryGetValue<CrewSoul>(out CrewSoul value);
			Color color = value?.Role?.Color.Displayed ?? Color.Red;
			// Typed as Color to match the ParticleDataType.Color requested from the state.
			Color* ptr = (Color*)state.GetParticleData(this.ColorOut, ParticleDataType.Color) + startIndex;
			for (int i = 0; i < count; i++)
			{
				ptr[i] = color;
			}
		}

		protected override bool AllowMultithreading()
		{
			return false;
		}
	}
}
