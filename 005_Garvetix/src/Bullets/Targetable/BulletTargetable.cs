/*
 * Makes a bullet shootable and able to be countermeasured. The component tracks its health, which
 * starts from the buffed rule value and is serialized and fed into the integrity hash. Body
 * lifecycle events keep a key in the simulation's targetable-bullet container: the key is added
 * when the physics body is created, moved to the body center each fixed tick, and removed when the
 * body is destroyed. When hits drive health to zero or below, the OnDeath effects play and the
 * bullet is marked for destruction.
 */
using System;
using System.Collections.Generic;
using Garvetix.Bullets.Hits;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using FarseerPhysics.Dynamics;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Bullets.Targetable;

class BulletTargetable : BaseBulletComponent
{
    /// <summary>
    /// Null until a body exists; FixedUpdate skips the move while it is null.
    /// </summary>
    private int? _geoKey;

    [Serialize]
    private int _health;
    public BulletTargetableRules Rules { get; }

    public Vector2D Velocity => Bullet.Physics.LinearVelocity;

    [Serialize(Optional = true)]
    public bool IsCountermeasured { get; set; }

    public BulletTargetable(Bullet b, BulletTargetableRules rules) : base(b)
    {
        Rules = rules;
        _health = rules.Health.GetValue(b.Buffs);
        FixedUpdateBucket = 2;

        Bullet.Physics.CreatedBody += OnCreatedBody;
        Bullet.Physics.DestroyingBody += OnDestroyingBody;
    }

    public override void GetIntegrityHash(IntegrityHash iHash)
    {
        _health.GetIntegrityHash(iHash);
    }

    /// <summary>
    /// Once the bullet is marked, further hits are ignored, so death effects play only once. Health
    /// may go negative. For example, with 10 health and three hits of 4, health goes 6, then 2,
    /// then -2, and the bullet dies on the third hit.
    /// </summary>
    public void OnHit(int damage)
    {
        if (Bullet.IsMarkedForDestruction)
            return;

        _health -= damage;
        if (_health <= 0)
        {
            Vector2D worldPoint = (Vector2D)Bullet.Physics.Body.WorldCenter;
            // The effect normal points along the direction of travel.
            Vector2D worldNormal = Bullet.Physics.LinearVelocity.Normalize();
            DoHitEffect(Rules.OnDeath, worldPoint, worldNormal);
            Bullet.MarkForDestruction(worldPoint);
        }
    }

    /// <summary>
    /// Setting the body's UserData lets code that holds the body reach this component. The category
    /// bits are added with OR, so any bits other components set on the fixtures are kept.
    /// </summary>
    void OnCreatedBody(object sender, EventArgs e)
    {
        Bullet.Physics.Body.UserData = this;

        for (int i = 0; i < Bullet.Physics.Body.FixtureList.Count; ++i)
        {
            Fixture fix = Bullet.Physics.Body.FixtureList[i];
            fix.CollisionCategories |= Category.Cat5;
            fix.CollidesWith |= Category.Cat6;
        }

        _geoKey = Sim.Bullets.TargetableBullets.AddGetKey(this, (Vector2D) Bullet.Physics.Body.WorldCenter, 0);
    }

    /// <summary>
    /// Clears the back-reference and removes the key that OnCreatedBody added.
    /// </summary>
    void OnDestroyingBody(object sender, EventArgs e)
    {
        Bullet.Physics.Body.UserData = null;
        Sim.Bullets.TargetableBullets.Remove(_geoKey!.Value);
    }

    protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
    {
        if (_geoKey is not null)
            Sim.Bullets.TargetableBullets.Move(_geoKey.Value, (Vector2D) Bullet.Physics.Body.WorldCenter);
    }

    /// <summary>
    /// Media effects and hit effects are independent, and each one is skipped when it is null.
    /// EffectsUseInheritedVelocity picks which velocity both of them receive.
    /// </summary>
    private void DoHitEffect(HitRules hitRules, Vector2D worldPoint, Vector2D worldNormal)
    {
        if (hitRules.MediaEffects is not null)
        {
            var effParams = new MediaEffectParams(Sim, Bullet.Buffs);
            effParams.Set(MediaEffectParam.InheritVelocity, Rules.EffectsUseInheritedVelocity ? Bullet.Physics.InheritedVelocity : Bullet.Physics.LinearVelocity);
            effParams.Set(MediaEffectParam.IsPenetrating, false);
            effParams.Set(MediaEffectParam.Intensity, hitRules.MediaEffectsScale.GetValue(Bullet.Buffs));
            hitRules.MediaEffects.PlayOneShot(Sim, worldPoint, Bullet.Physics.Rotation, effParams, null);
        }

        if (hitRules.HitEffects is not null)
        {
            var effParams = new HitEffectParams(Sim, worldPoint, Bullet.Buffs);
            effParams.Set(HitEffectParam.WorldNormal, worldNormal);
            effParams.Set(HitEffectParam.WorldVelocity, Rules.EffectsUseInheritedVelocity ? Bullet.Physics.InheritedVelocity : Bullet.Physics.LinearVelocity);
            effParams.Set(HitEffectParam.WorldDirection, Bullet.Physics.Rotation);
            effParams.Set(HitEffectParam.SourceShip, Bullet.SourceShip);
            effParams.Set(HitEffectParam.SourceBullet, Bullet);
            // The current action's player is used first; otherwise the player that owns the source
            // ship is used.
            effParams.Set(HitEffectParam.SourcePlayer, Sim.CurrentActionSourcePlayer ?? Bullet.SourceShip?.Metadata.PlayerIndex);
            effParams.Set(HitEffectParam.EffectScale, hitRules.HitEffectsScale.GetValue(Bullet.Buffs));
            effParams.Set(HitEffectParam.TargetPart, Bullet.TargetPart);
            effParams.Set(HitEffectParam.TargetShip, Bullet.TargetShip);
            effParams.Set(HitEffectParam.TargetBullet, Bullet.TargetBullet);
            hitRules.HitEffects.DoEffect(effParams);
        }
    }
}
