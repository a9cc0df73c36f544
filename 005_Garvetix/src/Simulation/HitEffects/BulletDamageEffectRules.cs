/*
 * Damages a targetable bullet that a hit landed on. The bullet named in the hit parameters takes
 * the buffed Damage value times the optional effect scale, unless a friendly-fire check rules it
 * out.
 */
using System;
using Garvetix.Bullets.Targetable;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Halfling.PortableHashing;
using Halfling.Serialization;
namespace Garvetix.Simulation.HitEffects
{
  [SerialDerivedType(TypeName = "BulletDamage")]
  [ReflectiveSerialization(Explicit = true)]
  [ReflectivePortableHashing(Explicit = true)]
  internal class BulletDamageEffectRules : HitEffectRules
  {
    [Serialize]
    [PortableHash]
    public BuffableInt Damage;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool AllowFriendlyDamage;

    public override void DoEffect(HitEffectParams effectParams)
    {
      if (effectParams == null)
        throw new ArgumentNullException(nameof (effectParams));
      Ship sourceShip = effectParams.Get<Ship>(HitEffectParam.SourceShip);
      BulletTargetable hitBullet = effectParams.GetOptional<BulletTargetable>(HitEffectParam.HitBullet);
      float effectScale = effectParams.GetOptional<float>(HitEffectParam.EffectScale, 1f);
      // Does nothing when the hit involved no bullet or the bullet is no longer in a simulation.
      if (hitBullet?.Sim == null)
        return;
      Ship bulletSourceShip = hitBullet.Bullet.SourceShip;
      // Damage goes through if friendly damage is allowed, if there is no source ship, or if the
      // bullet's own source ship is missing or gone from the sim; otherwise CanBeDamagedBy
      // decides.
      if (!(AllowFriendlyDamage || sourceShip == null || !(bulletSourceShip?.ExistsInSim(hitBullet.Sim) ?? false) || sourceShip.CanBeDamagedBy(bulletSourceShip, hitBullet.Bullet.TargetShip)))
        return;
      using (hitBullet.Sim.PushCurrentActionSourcePlayer(effectParams))
        hitBullet.OnHit((int) (Damage.GetValue(effectParams) * effectScale));
    }
  }
}
