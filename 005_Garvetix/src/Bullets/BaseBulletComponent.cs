using Garvetix.Bullets.Hits;
using Garvetix.Bullets.Targeting;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Defenses;
using Garvetix.Simulation;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Bullets;
#pragma warning disable CS1591

[ReflectiveSerialization(Explicit = true)]
internal abstract class BaseBulletComponent : SceneComponent, IBulletComponent
{
   public Bullet Bullet { get; }

   public SimRoot Sim => RootNode as SimRoot;
   public GameRoot Game => Sim?.Game;


   /// <summary>
   /// Every component belongs to exactly one bullet, given at construction and never changed.
   /// </summary>
   protected BaseBulletComponent(Bullet bullet)
   {
      if (bullet == null) throw new ArgumentNullException(nameof(bullet));
      Bullet = bullet;
   }

   /// <summary>
   /// The default adds nothing to the integrity hash; subclasses with state that affects the
   /// simulation add it here.
   /// </summary>
   public virtual void GetIntegrityHash(IntegrityHash iHash) { }
   public virtual void WriteTo(GenericSerialWriter writer)
   {
      if (writer == null) throw new ArgumentNullException(nameof(writer));
      writer.ReflectiveWrite(this);
   }
   public virtual void ReadFrom(GenericSerialReader reader)
   {
      if (reader == null) throw new ArgumentNullException(nameof(reader));
      reader.ReflectiveRead(this);
   }

   /// <summary>
   /// Carries out <paramref name="hitRules"/> for a hit of the bullet at <paramref name="worldPoint"/>
   /// on what it hit (any of <paramref name="hitShip"/>, <paramref name="hitPart"/>,
   /// <paramref name="hitShield"/>, <paramref name="hitBullet"/>): the hit effects at once, as they
   /// change the sim, and the media effects after the tick, as they only show it. Both are scaled
   /// by the rules' buffed scales times <paramref name="factor"/>, and take place at the rules'
   /// offset (in the bullet's direction of flight) from the hit point; the media effects know
   /// whether the bullet goes on through what it hit (<paramref name="isPenetrating"/>). Returns
   /// whether the bullet bounces off (<see cref="HitRules.Bounce"/>); null rules do nothing and
   /// do not bounce.
   /// </summary>
   protected bool DoHitEffects(HitRules hitRules, Vector2 worldPoint, float factor,
      Ship hitShip = null, Part hitPart = null, ArcShield hitShield = null, BulletTargetable hitBullet = null,
      bool isPenetrating = false)
   {
      if (hitRules == null)
         return false;

      var sim = Sim;
      var bullet = Bullet;
      var velocity = bullet.Physics.LinearVelocity;
      Direction direction = velocity == Vector2.Zero ? bullet.Physics.Rotation : velocity.Direction;
      Vector2 location = worldPoint + hitRules.Offset.RotateAroundOrigin(direction);
      Vector2 frameOfReference = GetHitFrameOfReference(hitRules.FrameOfReference, hitShip, hitBullet, location);

      if (hitRules.HitEffects != null)
      {
         using (var effectParams = HitEffectParams.Alloc(sim, location, bullet.Buffs))
         {
            effectParams.WorldVelocity = velocity;
            effectParams.FrameOfReference = frameOfReference;
            effectParams.WorldDirection = direction;
            effectParams.SourceShip = bullet.SourceShip;
            effectParams.SourcePart = bullet.SourcePart;
            effectParams.SourceShipRelativePoint = bullet.SourceShipRelativePoint;
            effectParams.SourceBullet = bullet;
            effectParams.CurrentActionSourcePlayer = sim.CurrentActionSourcePlayer;
            effectParams.Target = bullet.Target;
            effectParams.TargetShip = bullet.TargetShip;
            effectParams.HitShip = hitShip;
            effectParams.HitPart = hitPart;
            effectParams.HitShield = hitShield;
            effectParams.HitBullet = hitBullet;
            effectParams.EffectScale = hitRules.HitEffectsScale.GetValue(bullet.Buffs) * factor;
            hitRules.HitEffects.DoEffect(effectParams);
         }
      }

      if (hitRules.MediaEffects != null)
      {
         float intensity = hitRules.MediaEffectsScale.GetValue(bullet.Buffs) * factor;
         float roofOpacity = hitShip?.Renderer.RoofOpacity ?? 0f;
         var sourceShip = bullet.SourceShip;
         var targetShip = bullet.TargetShip;
         var buffs = bullet.Buffs;
         sim.EnqueueNonDeterministic(() =>
         {
            var node = MultiMediaEffectNode.Alloc(hitRules.MediaEffects, sim, location, direction, intensity);
            node.Parameters.AddBuffs(buffs);
            node.Parameters.WorldVelocity = frameOfReference;
            node.Parameters.FrameOfReference = frameOfReference;
            node.Parameters.RoofOpacity = roofOpacity;
            node.Parameters.SourceShip = sourceShip;
            node.Parameters.TargetShip = targetShip;
            node.Parameters.HitShip = hitShip;
            node.Parameters.HitPart = hitPart;
            node.Parameters.HitShield = hitShield;
            node.Parameters.HitBullet = hitBullet;
            node.Parameters.IsPenetrating = isPenetrating;
            node.PlayOneShot();
         });
      }

      return hitRules.Bounce;
   }

   /// <summary>
   /// The velocity a hit's effects move with: none (the grid), the bullet's frame of reference,
   /// the bullet's own velocity, or (the default) that of what was hit at the hit point.
   /// </summary>
   private Vector2 GetHitFrameOfReference(BulletFrameOfReference? frame, Ship hitShip, BulletTargetable hitBullet, Vector2 worldPoint)
   {
      switch (frame ?? BulletFrameOfReference.HitObject)
      {
         case BulletFrameOfReference.Grid:
            return Vector2.Zero;
         case BulletFrameOfReference.Inherit:
            return Bullet.Physics.FrameOfReference;
         case BulletFrameOfReference.Bullet:
            return Bullet.Physics.LinearVelocity;
         default:
            if (hitShip?.Physics.Body != null)
               return hitShip.Physics.Body.GetLinearVelocityFromWorldPoint(worldPoint);
            if (hitBullet?.Bullet.Physics.Body != null)
               return hitBullet.Bullet.Physics.LinearVelocity;
            return Vector2.Zero;
      }
   }
}
