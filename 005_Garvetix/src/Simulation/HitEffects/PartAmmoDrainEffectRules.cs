/*
 * Moves one ammo type out of, or into, the storages on a single hit part, then plays an optional
 * media effect sized by how much actually moved. The constructor reads the serialized fields
 * first, then resolves AmmoType to an index into GameApp.Rules.Ammo. DoEffect matches storages by
 * that index. A positive Amount drains ammo and a negative one refills it, working through
 * matching storages in order until the amount is used up.
 */
using System;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using JetBrains.Annotations;
namespace Garvetix.Simulation.HitEffects
{
  [SerialDerivedType(TypeName = "PartAmmoDrain")]
  [ReflectiveSerialization(Explicit = true)]
  [ReflectivePortableHashing(Explicit = true)]
  internal class PartAmmoDrainEffectRules : HitEffectRules
  {
    [Serialize]
    [PortableHash]
    public string AmmoType;
    /// <summary>
    /// This field is neither serialized nor hashed; it is derived from AmmoType when the object is
    /// constructed. Array.IndexOf gives -1 if the resolved rules are not in the array.
    /// </summary>
    public int AmmoTypeIndex;
    [Serialize]
    [PortableHash]
    public BuffableInt Amount;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool AllowFriendlyDrain;
    [Serialize(Optional = true)]
    public MultiMediaEffectRules MediaEffectsOnDrain;

    [GenericConstructor]
    protected PartAmmoDrainEffectRules([NotNull] GenericSerialReader reader)
    {
      reader.ReflectiveRead((object) this);
      // This must follow ReflectiveRead, because it needs AmmoType to be filled in first.
      this.AmmoTypeIndex = Array.IndexOf<AmmoRules>(GameApp.Rules.Ammo, GameApp.Rules.GetAmmoRules(this.AmmoType));
    }

    public override void DoEffect(HitEffectParams effectParams)
    {
      if (effectParams == null)
        throw new ArgumentNullException(nameof (effectParams));
      Ship sourceShip = effectParams.Get<Ship>(HitEffectParam.SourceShip);
      Ship targetShip = effectParams.GetOptional<Ship>(HitEffectParam.TargetShip);
      Ship hitShip = effectParams.GetOptional<Ship>(HitEffectParam.HitShip);
      Part hitPart = effectParams.GetOptional<Part>(HitEffectParam.HitPart);
      float effectScale = effectParams.GetOptional<float>(HitEffectParam.EffectScale, 1f);
      // Because && binds tighter than ||, the friendly check applies only when drain is not
      // allowed and a source ship exists. The effect is skipped if there is no hit ship, if the
      // part is not on a ship, or if the hit ship is invulnerable.
      if (hitShip == null || hitPart?.Ship == null || !this.AllowFriendlyDrain && sourceShip != null && !hitShip.CanBeDamagedBy(sourceShip, targetShip) || hitShip.IsInvulnerable)
        return;
      // Amount 10 at scale 0.5 gives 5, truncated toward zero.
      int amount = (int) (this.Amount.GetValue(effectParams) * effectScale);
      int remaining = amount;
      using (hitShip.Sim.PushCurrentActionSourcePlayer(effectParams))
      {
        foreach (AmmoStorage storage in AmmoStorage.GetAllOnPart(hitPart))
        {
          if (storage.AmmoTypeIndex == this.AmmoTypeIndex)
          {
            if (amount < 0)
            {
              // Refill case: both values are negative. With remaining -5, Ammo 8 and MaxAmmo 10,
              // drained is -2, so Ammo becomes 10, remaining becomes -3, and the loop moves to the
              // next storage.
              int drained = Mathx.Max(remaining, storage.Ammo - storage.Rules.MaxAmmo);
              storage.Ammo -= drained;
              remaining -= drained;
              if (remaining >= 0)
                break;
            }
            else
            {
              // Drain case: with remaining 5 and Ammo 3, 3 is taken, remaining becomes 2, and the
              // next matching storage is tried.
              int drained = Mathx.Min(remaining, storage.Ammo);
              storage.Ammo -= drained;
              remaining -= drained;
              if (remaining <= 0)
                break;
            }
          }
        }
      }
      // If nothing moved, no media effect plays. This also covers amount 0, which keeps the
      // division at the Intensity line from dividing by zero.
      if (remaining == amount || this.MediaEffectsOnDrain == null)
        return;
      using (DataStack.PushStackFrame<Part>(hitPart))
      {
        MediaEffectParams mediaParams = new MediaEffectParams(effectParams.Sim, effectParams.Buffs);
        Vector2D location = hitShip.TransformPointToWorld(((Rect) hitPart.Rect).Center);
        Direction direction = hitShip.TransformRotationToWorld(hitPart.Direction);
        mediaParams.Set<Vector2D>(MediaEffectParam.InheritVelocity, (Vector2D) hitPart.Ship.Physics.Body.GetLinearVelocityFromWorldPoint((Microsoft.Xna.Framework.Vector2) location));
        // Intensity is the share actually moved. Amount 5 with remaining 2 gives 0.6, and amount
        // -5 with remaining -3 gives 0.4.
        mediaParams.Set<float>(MediaEffectParam.Intensity, 1f - (float) remaining / (float) amount);
        mediaParams.Set<float>(MediaEffectParam.RoofOpacity, hitPart.Ship.Renderer.RoofOpacity);
        this.MediaEffectsOnDrain.PlayOneShot(hitShip.Sim, location, direction, (IMediaEffectParams) mediaParams);
      }
    }
  }
}
