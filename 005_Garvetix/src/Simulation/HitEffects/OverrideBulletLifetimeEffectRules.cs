/*
 * Changes how much longer the bullet that caused the hit lives. It finds the bullet's component
 * with the configured ID and does nothing if the bullet has none. The buffed value then replaces
 * the remaining lifetime, or only shortens it, or only lengthens it. For example, with 5 left and
 * a value of 3, Set gives 3, Min gives 3 and Max keeps 5.
 */
#region using
using System;
using Garvetix.Bullets;
using Garvetix.Bullets.Death;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
#endregion

namespace Garvetix.Simulation.HitEffects
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "OverrideBulletLifetime")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class OverrideBulletLifetimeEffectRules : HitEffectRules
	{
		[Serialize, PortableHash]
		public ID<BulletComponentRules> LifetimeComponent;
		[Serialize, PortableHash]
		public BuffableFloat Lifetime;
		/// <summary>
		/// Optional, so when it is left out it keeps the enum's first value, Set.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public LifetimeMode Mode;
		[Serialize(Optional = true), PortableHash]
		public bool? HasTarget;

		public override void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null)
				throw new ArgumentNullException(nameof(effectParams));
			if (!effectParams.SourceBullet.ComponentsByID.TryGetValue(LifetimeComponent, out var component))
				return;
			// The component under this ID must be a lifetime-death component, or the cast throws.
			var lifetimeComponent = (BulletDeathByLifetime)component;
			// Buffs are read from the bullet, not from the hit params.
			var lifetime = Lifetime.GetValue(effectParams.SourceBullet);
			switch (Mode)
			{
				case LifetimeMode.Set:
					lifetimeComponent.LifetimeRemaining = lifetime;
					break;
				case LifetimeMode.Min:
					lifetimeComponent.LifetimeRemaining = Mathx.Min(lifetimeComponent.LifetimeRemaining, lifetime);
					break;
				case LifetimeMode.Max:
					lifetimeComponent.LifetimeRemaining = Mathx.Max(lifetimeComponent.LifetimeRemaining, lifetime);
					break;
				default:
					// Only the three named modes are accepted.
					throw new ArgumentOutOfRangeException();
			}
		}

		public enum LifetimeMode
		{
			Set,
			Min,
			Max
		}
	}
}
