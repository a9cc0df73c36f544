/*
 * Applies damage from one hit to whatever it touched: an arc shield, a ship part and a targetable
 * bullet are each checked against the filter and, if they pass, damaged in turn. Each target can
 * take a flat amount and, optionally, a share of a damage pool held by the source bullet; the pool
 * shrinks by what it deals, so it is shared across hits. Shield and part damage are also scaled by
 * the game mode's factor for the two players.
 */
using System;
using Garvetix.Bullets;
using Garvetix.Bullets.Hits;
using Garvetix.Bullets.Physics;
using Garvetix.Bullets.Targeting;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Defenses;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
#nullable enable

namespace Garvetix.Simulation.HitEffects
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	[SerialDerivedType(TypeName = "Damage")]
	class DamageEffectRules : HitEffectRules
	{
		[Serialize]
		[PortableHash]
		public BuffableInt Damage;
		/// <summary>
		/// Used only for parts: multiplied by the part's HealthPerTile and truncated. For example,
		/// 0.5 with 40 health per tile adds 20 to Damage before scaling.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableFloat DamagePerTileHealth;
      /// <summary>
      /// When set, SourceBullet must be present and its component with this ID must be a
      /// BulletDamagePool.
      /// </summary>
      [Serialize(Optional = true)]
      [PortableHash]
      public ID<BulletComponentRules>? DamagePool;
      /// <summary>
      /// Order matters because each step checks health first. If base damage runs first, it lowers
      /// the part's or bullet's Health, and pooled damage is capped by that lower value, so less of
      /// the pool is spent.
      /// </summary>
      [Serialize(Optional = true)]
      [PortableHash]
      public bool DoPooledDamageFirst;
      /// <summary>
      /// When false, a hit that names a shield damages only the shield and never the part behind
      /// it.
      /// </summary>
      [Serialize(Optional = true)]
      [PortableHash]
      public bool TreatShieldAsPart;

      /// <summary>
      /// The kind of damage done to a part: a crew's salvage hits do salvage damage, which the
      /// part's salvage fraction (and so what it leaves) counts.
      /// </summary>
      [Serialize(Optional = true)]
      [PortableHash]
      public ID<DamageType> DamageType = Garvetix.DamageType.Default;
      [Serialize(Optional = true, ReadContentOnly = true)]
      [PortableHash]
      public readonly EffectFilter Filter = new(EffectFilter.Defaults.Enemy);

      public override void DoEffect(HitEffectParams effectParams)
      {
	      if (effectParams == null) throw new ArgumentNullException(nameof(effectParams));
	      using var _ = effectParams.Sim.PushCurrentActionSourcePlayer(effectParams);
	      // Shield and part are both tried; HitPart itself skips the part when a shield was hit,
	      // unless TreatShieldAsPart is set. The mode scales the damage to a ship by who hits whom.
	      if (Filter.ValidateHitShield(effectParams.HitShield, effectParams.SourceShip, effectParams.TargetShip))
	      {
		      // The factor depends on the source player and the player who owns the shield's ship;
		      // the part branch below does the same with the part's owner.
		      float damageFactor = effectParams.Sim.Mode.GetDamageFactor(effectParams.SourcePlayerIndex, effectParams.HitShield!.Ship.Metadata.PlayerIndex);
		      HitShield(effectParams.HitShield!, effectParams.EffectScale * damageFactor, effectParams);
	      }
      
	      if (Filter.ValidateHitShipAndPart(effectParams.HitPart, effectParams.SourceShip, effectParams.TargetShip))
	      {
		      float damageFactor = effectParams.Sim.Mode.GetDamageFactor(effectParams.SourcePlayerIndex, effectParams.HitPart!.Ship.Metadata.PlayerIndex);
		      HitPart(effectParams.HitPart!, effectParams.HitShield, effectParams.EffectScale * damageFactor, effectParams);
	      }

	      if (Filter.ValidateHitBullet(effectParams.HitBullet, effectParams.SourceShip))
	      {
		      // Bullets get the plain effect scale, without any mode damage factor.
		      HitBullet(effectParams.HitBullet!, effectParams.EffectScale, effectParams);
	      }
      }

      private void HitPart(Part hitPart, ArcShield? hitShield, float effectScale, HitEffectParams effectParams)
      {
	      void _DoBaseDamage()
	      {
		      if (hitPart.Health > 0)
		      {
			      var damage = Damage.GetValue(effectParams) + (int)(DamagePerTileHealth.GetValue(effectParams) * hitPart.Rules.HealthPerTile);
			      hitPart.OnHit((int) (damage * effectScale), DamageType);
		      }
	      }
	      
	      void _DoPooledDamage()
	      {
		      if (DamagePool != null && hitPart.Health > 0)
		      {
			      var pool = (BulletDamagePool)effectParams.SourceBullet!.ComponentsByID[DamagePool.Value];
			      if (pool.DamageRemaining > 0)
			      {
				      // The pool's damage is scaled by effectScale but capped at the part's
				      // health.
				      var actualDamage = Mathx.Min(hitPart.Health, (int)(pool.DamageRemaining * effectScale));
				      
				      hitPart.OnHit(actualDamage);
				      // The pool is charged in unscaled points, rounded up. For example, with a
				      // pool of 100, a scale of 2 and health 50, the part takes min(50, 200) = 50
				      // and the pool loses ceil(25) = 25, leaving 75.
				      pool.DamageRemaining -= (int)(actualDamage / effectScale!).Ceiling();
			      }
		      }
	      }

	      // This return skips both base and pooled damage to the part.
	      if (!TreatShieldAsPart && hitShield != null)
	      {
		      return;
	      }

	      if (DoPooledDamageFirst)
	      {
		      _DoPooledDamage();
		      _DoBaseDamage();
	      }
	      else
	      {
		      _DoBaseDamage();
		      _DoPooledDamage();
	      }
      }
      
      private void HitShield(ArcShield hitShield, float effectScale, HitEffectParams effectParams)
      {
	      void _DoBaseDamage()
	      {
		      if (hitShield.IsOperational)
		      {
			      // Shields take only the flat Damage; DamagePerTileHealth does not apply to them.
			      hitShield.OnHit(effectParams.WorldPoint, (int) (Damage.GetValue(effectParams) * effectScale));
		      }
	      }

	      void _DoPooledDamage()
	      {
		      if (DamagePool != null && hitShield.EffectiveHealth > 0)
		      {
			      var pool = (BulletDamagePool)effectParams.SourceBullet!.ComponentsByID[DamagePool.Value];
			      if (pool.DamageRemaining > 0)
			      {
				      // Unlike parts and bullets, shield pooled damage is not scaled by
				      // effectScale; it drains the pool one point per point dealt, capped by
				      // EffectiveHealth.
				      var actualDamage = Mathx.Min(hitShield.EffectiveHealth, pool.DamageRemaining);

				      hitShield.OnHit(effectParams.WorldPoint, actualDamage);
				      pool.DamageRemaining -= actualDamage;
			      }
		      }
	      }

	      if (DoPooledDamageFirst)
	      {
		      _DoPooledDamage();
		      _DoBaseDamage();
	      }
	      else
	      {
		      _DoBaseDamage();
		      _DoPooledDamage();
	      }
      }

      private void HitBullet(BulletTargetable hitBullet, float effectScale, HitEffectParams effectParams)
      {
	      void _DoBaseDamage()
	      {
		      if (hitBullet.Health > 0)
		      {
			      hitBullet.OnHit((int) (Damage.GetValue(effectParams) * effectScale));
		      }
	      }

	      void _DoPooledDamage()
	      {
		      if (DamagePool != null && hitBullet.Health > 0)
		      {
			      var pool = (BulletDamagePool)effectParams.SourceBullet!.ComponentsByID[DamagePool.Value];
			      if (pool.DamageRemaining > 0)
			      {
				      var actualDamage = Mathx.Min(hitBullet.Health, (int)(pool.DamageRemaining * effectScale));
				      
				      hitBullet.OnHit(actualDamage);
				      // The pool is charged in the same unscaled, rounded-up way as for parts.
				      pool.DamageRemaining -= (int)(actualDamage / effectScale).Ceiling();
			      }
		      }
	      }

	      if (DoPooledDamageFirst)
	      {
		      _DoPooledDamage();
		      _DoBaseDamage();
	      }
	      else
	      {
		      _DoBaseDamage();
		      _DoPooledDamage();
	      }
      }
	}
}
