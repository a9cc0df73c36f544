/*
 * Weapon base that hands firing and toggle state to a WeaponEmitter built from its rules in the
 * constructor. Fire asks subclasses for the world spawn point, direction and target and passes
 * them to the emitter. Operational changes reach the emitter before the subclass hooks run.
 */
using System;
using FarseerPhysics.Dynamics;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Timing;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Weapons
{
	abstract class BaseEmitterWeapon : Weapon, IPartComponentToggle
	{
		public event EventHandler<EventArgs> ToggleChanged
		{
			add { Emitter.ToggleChanged += value; }
			remove { Emitter.ToggleChanged -= value; }
		}

		[Serialize(Optional = true, ReadContentOnly = true)]
		public WeaponEmitter Emitter { get; }

		public bool IsToggleOn => Emitter.IsToggleOn;

		/// <summary>
		/// Holds RaycastForTarget as one delegate instance, so each raycast reuses it instead of
		/// allocating a new delegate.
		/// </summary>
		protected readonly Func<FarseerPhysics.Dynamics.Fixture, Vector2D, bool> _raycastForTarget;

		protected BaseEmitterWeapon(BaseEmitterWeaponRules rules) : base(rules)
		{
			_raycastForTarget = RaycastForTarget;
			Emitter = rules.Emitter.CreateEmitter(this);
		}

		public abstract Vector2D GetWorldSpawnLoc();
		public abstract Direction GetWorldSpawnDir();
		protected abstract ITarget GetFireTarget();

		protected override void Fire() => Emitter.Emit(GetWorldSpawnLoc(), GetWorldSpawnDir(), GetFireTarget());

		/// <summary>
		/// Returns true for fixtures whose body is not a ship and for ships whose player index is
		/// not -3. A ship with that index passes only when it is the target of this ship's current
		/// confirmed attack command.
		/// </summary>
		protected bool RaycastForTarget(Fixture f, Vector2D p)
		{
			var ship = f.Body.UserData as Ship;
			if (ship == null || ship.Metadata.PlayerIndex != -3)
				return true;
			var cmd = Ship.Commands.CurConfirmedCommand as AttackCommand;
			var target = cmd != null ? cmd.Target : null;
			return ship == target;
		}

		/// <summary>
		/// The emitter is notified before the subclass hook OnOperational3 runs; the
		/// non-operational path below keeps the same order.
		/// </summary>
		protected sealed override void OnOperational2()
		{
			((IWeaponEmitterMembers)Emitter).OnWeaponOperational();
			OnOperational3();
		}

		protected virtual void OnOperational3()
		{
		}

		protected sealed override void OnNonOperational2()
		{
			((IWeaponEmitterMembers)Emitter).OnWeaponNonOperational();
			OnNonOperational3();
		}

		protected virtual void OnNonOperational3()
		{
		}

		public interface IWeaponEmitterMembers
		{
			void OnWeaponOperational();
			void OnWeaponNonOperational();
		}
	}
}
