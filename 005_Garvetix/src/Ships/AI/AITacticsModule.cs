/*
 * Abstract base for AI tactics that adjust an AttackCommand: one method sets the attack angle, the
 * other sets the radius and rotation, and each reports a bool. A subclass can handle only one of
 * the two, as both concrete modules here do, returning false from the other.
 */
using System.Diagnostics.CodeAnalysis;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Commands;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.AI
{
	/// <summary>
	/// Defines an ai module that decides the attack angle, radius and rotation to use when attacking.
	/// </summary>
	internal abstract class AITacticsModule : IDisposable
	{
		public abstract bool UpdateAttackAngle(AttackCommand ac, ShipAI ai);
		public abstract bool UpdateAttackRadiusAndRotation(AttackCommand ac, ShipAI ai);

		/// <summary>
		/// Builds a new module for another AIParameters; the concrete modules here ignore the
		/// parameters and reuse the same rules object.
		/// </summary>
		public abstract AITacticsModule Clone(AIParameters parameters);

		public virtual void Dispose() { }

		public virtual void GetIntegrityHash(IntegrityHash iHash) { }

		public virtual void OnAttached(Ship ship) { }
		public virtual void OnDetaching(Ship ship) { }
		public virtual void OnEnteringStasis(Ship ship) { }

		public virtual void WriteTo(GenericSerialWriter writer)
		{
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
