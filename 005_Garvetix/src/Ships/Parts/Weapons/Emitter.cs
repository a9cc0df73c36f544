/*
 * Base for weapon emitters. It turns a trigger signal into shots, spread over an optional fire
 * delay and a burst, checks and spends ammo from linked storages, and applies recoil. When a delay
 * is pending, the emitter registers with the ship's weapon manager, which calls DoDelayedFire each
 * fixed step until the delay and the burst finish. Subclasses provide Emit for the actual
 * projectile or beam. The pending delay and the burst counters are serialized as save state, and
 * the pending delay also feeds the integrity hash.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation;
using Halfling.Gui.Quick;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization.Generic;
using Halfling.Serialization;
using Halfling.Timing;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships.Parts.Weapons
{
	[ReflectiveSerialization(Explicit = true)]
	internal abstract class Emitter : OperationalChainablePartComponent, IEmitter, IPartComponentTrigger, WeaponManager.IEmitterMembers
	{
		public EmitterRules Rules{get;}
		public override bool HasSaveState => true;
		
		private IPartComponentTrigger _fireTrigger;
		private Weapon _getTargetFrom;
		/// <summary>
		/// Entry i always pairs with Rules.AmmoUsage[i]. The array is sized once here and filled on
		/// attach.
		/// </summary>
		private readonly IAmmoStorage[] _ammoStorages;
		private IPartComponentTime _dynamicDelayPredictor;
		private IPartComponentValue _ammoScaleFactor;
		[Serialize(Optional = true)]
		private Time? _fireDelayRemaining;
		[Serialize(Optional = true)]
		private int _burstRemaining;
		[Serialize(Optional = true)]
		private int _totalBurst;
		
		protected Emitter(EmitterRules rules) : base(rules)
		{
			Rules = rules;
			_ammoStorages = new IAmmoStorage[rules.AmmoUsage.Count];
		}
		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			if (_fireDelayRemaining != null)
			{
				_fireDelayRemaining.Value.GetIntegrityHash(iHash);
			}
		}
		/// <summary>
		/// usedAmmo lets several checks share one budget: amounts already reserved per storage are
		/// subtracted, and what this emitter needs is added on success.
		/// </summary>
		public bool HasAmmo(bool useAnticipated, IDictionary<IAmmoStorage, int> usedAmmo = null)
		{
			float ammoUsageFactor = GetAmmoUsageFactor();
			for (int i = 0; i < _ammoStorages.Length; i++)
			{
				IAmmoStorage ammoStorage = _ammoStorages[i];
				int available = (useAnticipated ? ammoStorage.AnticipatedAmmo : ammoStorage.AmmoReadyToUse);
				int alreadyUsed = 0;
				if (usedAmmo != null)
				{
					usedAmmo.TryGetValue(ammoStorage, out alreadyUsed);
					available -= alreadyUsed;
				}
				// A set MinAmmoUsed replaces the scaled cost. Otherwise the cost is AmmoUsed times
				// the usage factor, rounded up: for example, 3 with factor 0.5 needs 2.
				int needed = Rules.AmmoUsage[i].MinAmmoUsed?.GetValue(this.Part) ?? ((int)Mathx.Ceiling(Rules.AmmoUsage[i].AmmoUsed.GetValue(this.Part) * ammoUsageFactor));
				if (available < needed)
				{
					return false;
				}
				if (usedAmmo != null)
				{
					usedAmmo[ammoStorage] = alreadyUsed + needed;
				}
			}
			return true;
		}
		/// <summary>
		/// Pushes the ship back from a shot: an impulse of the rules' recoil against the spawn
		/// direction, at the spawn point. No recoil, or no body, pushes nothing.
		/// </summary>
		private void Recoil()
		{
			float recoil = Rules.Recoil.GetValue(Part);
			var body = Ship.Physics.Body;
			if (recoil != 0f && body != null)
				body.ApplyLinearImpulse(-Vector2.FromAngle(GetWorldSpawnDir()) * recoil, GetWorldSpawnLoc());
		}

		public Vector2 GetWorldSpawnLoc()
		{
			return this.Ship.Physics.TransformPointToWorld(Location);
		}
		public Direction GetWorldSpawnDir()
		{
			return this.Ship.Physics.TransformRotationToWorld(Rotation);
		}
		Vector2 IEmitter.GetLocalSpawnLoc()
		{
			return Location;
		}
		Direction IEmitter.GetLocalSpawnDir()
		{
			return Rotation;
		}
		public virtual Time GetFireDelay()
		{
			// The configured delay plus any extra time reported by the optional predictor
			// component.
			return Rules.FireDelay.GetValue(this.Part) + (_dynamicDelayPredictor?.Time ?? Time.Zero);
		}
		public float GetStandardRange()
		{
			return Rules.GetRange(this.Part.Buffs);
		}
		public float GetStandardIdealRange(float targetRadius)
		{
			return Rules.GetIdealRange(targetRadius, this.Part.Buffs);
		}
		public virtual float GetCurrentRange()
		{
			return GetStandardRange();
		}
		public virtual float GetCurrentIdealRange(float targetRadius)
		{
			return GetStandardIdealRange(targetRadius);
		}
		public virtual float? GetEmittedThickness()
		{
			return null;
		}
		public override void DoExpandedDebugGui(QuickGui gui)
		{
			base.DoExpandedDebugGui(gui);
			PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_ammoScaleFactor, "AmmoScaleFactor");
			if (_ammoStorages != null)
			{
				for (int i = 0; i < _ammoStorages.Length; i++)
				{
					PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_ammoStorages[i], $"#{i}");
				}
			}
		}
		protected sealed override void OnAddedToPart3(Part part)
		{
			if (Rules.FireTrigger.HasValue)
			{
				// Linked components are looked up by rule ID when the part attaches. The Triggered
				// subscription here is undone in OnRemovedFromPart3.
				_fireTrigger = part.GetComponent<IPartComponentTrigger>(Rules.FireTrigger.Value);
				_fireTrigger.Triggered += OnFireTriggered;
			}
			if (Rules.GetTargetFrom.HasValue)
			{
				_getTargetFrom = part.GetComponent<Weapon>(Rules.GetTargetFrom.Value);
			}
			for (int i = 0; i < _ammoStorages.Length; i++)
			{
				_ammoStorages[i] = this.Part.GetComponent<IAmmoStorage>(Rules.AmmoUsage[i].AmmoStorage);
			}
			if (Rules.DynamicDelayPredictor.HasValue)
			{
				_dynamicDelayPredictor = part.GetComponent<IPartComponentTime>(Rules.DynamicDelayPredictor.Value);
			}
			if (Rules.AmmoScaleFactor.HasValue)
			{
				_ammoScaleFactor = part.GetComponent<IPartComponentValue>(Rules.AmmoScaleFactor.Value);
			}
			OnAddedToPart4(part);
		}
		protected virtual void OnAddedToPart4(Part part)
		{
		}
		protected sealed override void OnRemovedFromPart3(Part part)
		{
			if (_fireTrigger != null)
			{
				_fireTrigger.Triggered -= OnFireTriggered;
				_fireTrigger = null;
			}
			_getTargetFrom = null;
			for (int i = 0; i < _ammoStorages.Length; i++)
			{
				_ammoStorages[i] = null;
			}
			_dynamicDelayPredictor = null;
			_ammoScaleFactor = null;
			OnRemovedFromPart4(part);
		}
		protected virtual void OnRemovedFromPart4(Part part)
		{
		}
		protected sealed override void OnOperational()
		{
			// Re-registers a pending delay, such as one read back from saved state, so countdown
			// resumes.
			if (_fireDelayRemaining.HasValue)
			{
				((IWeaponManagerMembers)this.Ship.Weapons).AddFireDelayedEmitter(this);
			}
			OnOperational2();
		}
		protected virtual void OnOperational2()
		{
		}
		protected sealed override void OnNonOperational()
		{
			// Losing operation cancels any remaining burst and pending delay.
			_burstRemaining = 0;
			if (_fireDelayRemaining.HasValue)
			{
				_fireDelayRemaining = null;
				((IWeaponManagerMembers)this.Ship.Weapons).RemoveFireDelayedEmitter(this);
			}
			OnNonOperational2();
		}
		protected virtual void OnNonOperational2()
		{
		}
		private void OnFireTriggered(object sender, EventArgs e)
		{
			// Triggers are ignored while not operational or mid-burst.
			if (!IsOperational || _burstRemaining > 0)
			{
				return;
			}
			Time time = Rules.FireDelay.GetValue(this.Part);
			// With no fire delay it shoots at once, and registers only if a burst delay left shots
			// pending.
			if (time <= Time.Zero)
			{
				_burstRemaining = 0;
				Fire();
				if (_burstRemaining > 0)
				{
					((IWeaponManagerMembers)this.Ship.Weapons).AddFireDelayedEmitter(this);
				}
			}
			else if (!_fireDelayRemaining.HasValue)
			{
				_fireDelayRemaining = time;
				_burstRemaining = 0;
				((IWeaponManagerMembers)this.Ship.Weapons).AddFireDelayedEmitter(this);
			}
		}
		void WeaponManager.IEmitterMembers.DoDelayedFire()
		{
			// Counts down by one fixed-update interval per call.
			_fireDelayRemaining -= Sim.FixedUpdater.Interval;
			if (_fireDelayRemaining.Value <= Time.Zero)
			{
				Fire();
				if (_burstRemaining <= 0)
				{
					_fireDelayRemaining = null;
					// When not operational, this emitter is not removed here.
					if (IsOperational)
					{
						((IWeaponManagerMembers)this.Ship.Weapons).RemoveFireDelayedEmitter(this);
					}
				}
			}
		}
		private void Fire()
		{
			do
			{
				// A shot taken with no burst in progress rolls a new burst size.
				bool startsNewBurst = _burstRemaining <= 0;
				if (!HasAmmo(false))
				{
					_burstRemaining = 0;
					_fireDelayRemaining = null;
					// Running out of ammo or operation ends the burst, and continue then exits the
					// loop, because the condition sees no shots left.
					continue;
				}
				if (!IsOperational)
				{
					_burstRemaining = 0;
					_fireDelayRemaining = null;
					continue;
				}
				if (startsNewBurst)
				{
					int minBurst = Rules.Burst.Min.GetValue(this.Part);
					int maxBurst = Rules.Burst.Max.GetValue(this.Part);
					// For example, Burst 3..3 always gives 3. A range with max above min draws a
					// random size.
					_burstRemaining = ((maxBurst <= minBurst) ? minBurst : Rand.Int32(minBurst, maxBurst));
					_totalBurst = _burstRemaining;
				}
				_burstRemaining--;
				// Position in the burst from 0 to 1: in a 5-shot burst the first shot gives 0 and
				// the last gives 1, and a single-shot burst gives 0.5.
				float burstProgress = ((_totalBurst > 1) ? ((float)(_totalBurst - 1 - _burstRemaining) / (float)(_totalBurst - 1)) : 0.5f);
				Emit(burstProgress);
				Recoil();
				if (_burstRemaining > 0)
				{
					Time time = (Time)Rules.BurstDelay.GetValue(this.Part);
					// A positive burst delay pauses the burst here until DoDelayedFire resumes it,
					// and zero keeps the loop firing immediately.
					_fireDelayRemaining = ((time > Time.Zero) ? ((Time?)time) : ((Time?)null));
				}
				((IWeaponManagerMembers)this.Ship.Weapons).OnEmitterFired(this);
				// Ammo is spent per shot, or else once when the burst's last shot leaves nothing
				// remaining.
				if (Rules.UseAmmoPerShotInBurst || _burstRemaining == 0)
				{
					using TempArray<IAmmoStorage> usedAmmo = TempArray<IAmmoStorage>.AllocExact(_ammoStorages);
					float ammoUsageFactor = GetAmmoUsageFactor();
					for (int i = 0; i < _ammoStorages.Length; i++)
					{
						int used = (int)Mathx.Ceiling(Rules.AmmoUsage[i].AmmoUsed.GetValue(this.Part) * ammoUsageFactor);
						if (used > 0)
						{
							usedAmmo.Array[i].AddAmmo(-used);
						}
					}
				}
				// Fired once per shot, so chained components react to every shot in a burst.
				Triggered?.Invoke(this, EventArgs.Empty);
			}
			while (_burstRemaining > 0 && !_fireDelayRemaining.HasValue);
		}
		protected abstract void Emit(float burstProgress);
		protected ITarget GetFireTarget()
		{
			return _getTargetFrom?.GetFireTarget(true, false);
		}
		protected Ship GetShipTarget()
		{
			return _getTargetFrom?.GetShipTarget(true, false);
		}
		protected bool HasPermissionToFire()
		{
			// False when no weapon is linked to take targets from.
			return _getTargetFrom?.HasPermissionToFire() ?? false;
		}
		public abstract bool TryGetAimLocation(ITarget target, bool considerDelay, out Vector2 aimLoc);
		protected virtual float GetAmmoUsageFactor()
		{
			// 1 when no scale-factor component is linked.
			return _ammoScaleFactor?.Value ?? 1f;
		}
		public event EventHandler<EventArgs> Triggered;
		public interface IWeaponManagerMembers
		{
			void AddFireDelayedEmitter(Emitter emitter);
			void RemoveFireDelayedEmitter(Emitter emitter);
			void OnEmitterFired(Emitter emitter);
		}
	}
}
