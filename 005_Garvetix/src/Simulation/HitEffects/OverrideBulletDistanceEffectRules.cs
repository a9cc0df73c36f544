/*
 * Changes how much further the bullet that caused the hit may travel. It finds the bullet's
 * component with the configured ID and does nothing if the bullet has none. Set replaces the
 * remaining distance, Min can only shorten it and Max can only lengthen it. For example, with 300
 * left and a value of 200, Set gives 200, Min gives 200 and Max keeps 300.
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
	[SerialDerivedType(TypeName = "OverrideBulletDistance")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class OverrideBulletDistanceEffectRules : HitEffectRules
	{
		[Serialize, PortableHash]
		public ID<BulletComponentRules> DistanceComponent;
		[Serialize, PortableHash]
		public BuffableFloat Distance;
		/// <summary>
		/// Optional, so when it is left out it keeps the enum's first value, Set.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public DistanceMode Mode;

		public override void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null)
				throw new ArgumentNullException(nameof(effectParams));
			if (!effectParams.SourceBullet.ComponentsByID.TryGetValue(DistanceComponent, out var component))
				return;
			// The component under this ID must be a distance-death component, or the cast throws.
			var distanceComponent = (BulletDeathByDistanceTraveled)component;
			// Buffs are read from the bullet, not from the hit params.
			var distance = Distance.GetValue(effectParams.SourceBullet);
			switch (Mode)
			{
				case DistanceMode.Set:
					distanceComponent.DistanceRemaining = distance;
					break;
				case DistanceMode.Min:
					distanceComponent.DistanceRemaining = Mathx.Min(distanceComponent.DistanceRemaining, distance);
					break;
				case DistanceMode.Max:
					distanceComponent.DistanceRemaining = Mathx.Max(distanceComponent.DistanceRemaining, distance);
					break;
				default:
					// Only the three named modes are accepted.
					throw new ArgumentOutOfRangeException();
			}
		}

		public enum DistanceMode
		{
			Set,
			Min,
			Max
		}
	}
}
