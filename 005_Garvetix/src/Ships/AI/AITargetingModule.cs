/*
 * Abstract base for AI targeting that assigns explicit targets to a ship's weapons, with optional
 * lifecycle hooks and reflective serialization.
 */
using System.Diagnostics.CodeAnalysis;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Parts.Weapons;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.AI
{
	/// <summary>
	/// Defines an ai module that iterates over a ship's weapons to target other ships and/or parts with.
	/// </summary>
	internal abstract class AITargetingModule : IDisposable
	{
		/// <summary>
		/// The list is edited in place: the value targeter removes each weapon it aims, so the
		/// caller is left with the weapons not yet handled.
		/// </summary>
		public abstract void TargetWeapons(Ship ship, ShipAI ai, List<Weapon> weapons);
		public abstract AITargetingModule Clone(AIParameters parameters);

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
