using System.Diagnostics.CodeAnalysis;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.AI
{
	/// <summary>
	/// Defines the logic affecting the stasis of player-owned, not player-controlled ships.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal abstract class AIStasisModule
	{
		/// <summary>
		/// Return meaning is set by the caller. Modules that only act on entering or leaving stasis
		/// do nothing here and report false.
		/// </summary>
		public virtual bool StasisUpdate(SimRoot sim, StasisSpawner spawner, AIParameters parameters, Time interval) { return false; }

		public virtual void GetIntegrityHash(IntegrityHash iHash) { }

		/// <summary>
		/// alreadyActioned lets the caller pass on whether another module already acted on the
		/// stasis change.
		/// </summary>
		public virtual bool OnEnteringStasis(Ship ship, StasisSpawner spawner, SimRoot sim, bool alreadyActioned) { return false; }
		public virtual bool OnLeavingStasis(Ship ship, StasisSpawner spawner, bool alreadyActioned) { return false; }

		public virtual void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null) throw new ArgumentNullException(nameof(writer));

			// Reflective, so only [Serialize] members are written.
			writer.ReflectiveWrite(this, null);
		}
		public virtual void ReadFrom(GenericSerialReader reader)
		{
			if (reader == null) throw new ArgumentNullException(nameof(reader));

			reader.ReflectiveRead(this, false);
		}
	}
}
