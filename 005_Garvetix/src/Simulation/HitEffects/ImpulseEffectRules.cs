/*
 * Pushes what a hit struck, using a buffed impulse scaled by the hit's EffectScale. Only the first
 * of shield, part or bullet that the params carry is considered. The filter can still reject it,
 * and then nothing is pushed.
 */
#region using
using System;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
#endregion

namespace Garvetix.Simulation.HitEffects
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Impulse")]
	[ReflectivePortableHashing(Explicit = true)]
	internal partial class ImpulseEffectRules : HitEffectRules
	{
		[Serialize, PortableHash]
		public BuffableFloat Impulse;
		[Serialize(Optional = true, ReadContentOnly = true), PortableHash]
		public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.All);
		[Serialize(Optional = true), PortableHash]
		public bool UseEffectDirection;

		public override void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null)
				throw new ArgumentNullException(nameof(effectParams));
			// For example, with UseEffectDirection set and a velocity of (0,5), the push is along
			// (0,1). Otherwise the push follows the hit's WorldDirection angle.
			var direction = UseEffectDirection ? effectParams.WorldVelocity.Normalize() : Vector2.FromAngle(effectParams.WorldDirection);
			// A shield hit pushes the ship in HitShip, the ship behind the shield.
			if (effectParams.HitShield != null)
			{
				if (Filter.ValidateHitShield(effectParams.HitShield, effectParams.SourceShip, effectParams.TargetShip))
					PushShip(effectParams.HitShip, effectParams, direction, effectParams.EffectScale);
			}
			else if (effectParams.HitPart != null)
			{
				if (Filter.ValidateHitShipAndPart(effectParams.HitPart, effectParams.SourceShip, effectParams.TargetShip))
					PushShip(effectParams.HitShip, effectParams, direction, effectParams.EffectScale);
			}
			else if (effectParams.HitBullet != null)
			{
				// A hit with no shield, part or bullet does nothing.
				if (Filter.ValidateHitBullet(effectParams.HitBullet, effectParams.SourceShip))
					PushBullet(effectParams.HitBullet.Bullet, effectParams, direction, effectParams.EffectScale);
			}
		}

		/// <summary>
		/// Pushes <paramref name="ship"/> at the hit point along <paramref name="direction"/> by
		/// the buffed impulse times <paramref name="scale"/>, so an off-centre hit also turns it.
		/// </summary>
		private void PushShip(Ship ship, HitEffectParams effectParams, Vector2 direction, float scale)
		{
			// A missing ship or physics body means no push.
			var body = ship?.Physics.Body;
			if (body == null)
				return;
			body.ApplyLinearImpulse(direction * (Impulse.GetValue(effectParams) * scale), effectParams.WorldPoint);
		}

		/// <summary>
		/// Pushes <paramref name="bullet"/> along <paramref name="direction"/> by the buffed impulse
		/// times <paramref name="scale"/>.
		/// </summary>
		private void PushBullet(Bullets.Bullet bullet, HitEffectParams effectParams, Vector2 direction, float scale)
		{
			var body = bullet?.Physics.Body;
			if (body == null)
				return;
			// No point is given here, unlike PushShip, which applies the impulse at the hit point.
			body.ApplyLinearImpulse(direction * (Impulse.GetValue(effectParams) * scale));
		}
	}
}
