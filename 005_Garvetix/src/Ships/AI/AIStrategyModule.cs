/*
 * Abstract base for a ship AI behavior that runs once per AI tick and can copy itself for a given
 * set of parameters. Attach, detach, stasis and dispose hooks do nothing unless overridden, and
 * state is saved and loaded by reflective serialization.
 */
using System.Diagnostics.CodeAnalysis;
using Garvetix.Game.Multiplayer;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.AI
{
	/// <summary>
	/// Defines a part behavior of a player-owned ship, which is not player-controlled.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal abstract class AIStrategyModule : IDisposable
	{
		public abstract bool OnAITick(Ship ship, ShipAI ai);
		public abstract AIStrategyModule Clone(AIParameters parameters);

		public virtual void Dispose()
		{
		}

		public virtual void GetIntegrityHash(IntegrityHash iHash) { }

		public virtual void OnAttached(Ship ship) { }
		public virtual void OnDetaching(Ship ship) { }
		public virtual void OnEnteringStasis(Ship ship) { }

		public virtual void WriteTo(GenericSerialWriter writer)
		{
			// Both serialization methods throw on a null writer or reader before any reflective
			// work begins.
			if (writer == null) throw new ArgumentNullException(nameof(writer));

			writer.ReflectiveWrite(this, null);
		}

		public virtual void ReadFrom(GenericSerialReader reader)
		{
			if (reader == null) throw new ArgumentNullException(nameof(reader));

			reader.ReflectiveRead(this,false);
		}
	}
}
