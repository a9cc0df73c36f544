/*
 * Drains, or refills when values are negative, one ammo type from every part that lies within a
 * circle on each ship the circle intersects. The circle can be placed after an optional delay. For
 * each ship, unit grid cells in the ship's local space are tested against the circle, and each
 * part covered by those cells gets a drain amount that weakens toward the edge. Each part keeps
 * only its strongest amount. Those amounts are then applied to the part's matching storages as in
 * a single-part drain, with a media effect per part that changed.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using JetBrains.Annotations;
namespace Garvetix.Simulation.HitEffects
{
  [SerialDerivedType(TypeName = "PartAreaAmmoDrain")]
  [ReflectiveSerialization(Explicit = true)]
  [ReflectivePortableHashing(Explicit = true)]
  internal class PartAreaAmmoDrainEffectRules : HitEffectRules
  {
    [Serialize]
    [PortableHash]
    public string AmmoType;
    /// <summary>
    /// Not serialized; the constructor sets it from AmmoType using Array.IndexOf, which gives -1 if
    /// the rules are not found.
    /// </summary>
    public int AmmoTypeIndex;
    [Serialize(Optional = true)]
    [PortableHash]
    public BuffableInt AmountPerPart;
    [Serialize(Optional = true)]
    [PortableHash]
    public BuffableFloat FractionPerPart;
    [Serialize]
    [PortableHash]
    public BuffableFloat Radius;
    [Serialize(Optional = true)]
    [PortableHash]
    public BuffableTime Delay;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool AllowFriendlyDrain;
    [Serialize(Optional = true)]
    [PortableHash]
    public BuffableFloat Falloff = (BuffableFloat) 1f;
    [Serialize(Optional = true)]
    public MultiMediaEffectRules MediaEffectsOnDrain;

    [GenericConstructor]
    protected PartAreaAmmoDrainEffectRules([NotNull] GenericSerialReader reader)
    {
      reader.ReflectiveRead((object) this);
      this.AmmoTypeIndex = Array.IndexOf<AmmoRules>(GameApp.Rules.Ammo, GameApp.Rules.GetAmmoRules(this.AmmoType));
    }

    /// <summary>
    /// Because the method is async void, callers cannot await it, and the work after DoDelay runs
    /// once that task completes. The Vector2D from DoDelay becomes the circle's centre.
    /// </summary>
    public override async void DoEffect(HitEffectParams effectParams)
    {
      if (effectParams == null)
        throw new ArgumentNullException(nameof (effectParams));
      Vector2D loc = await this.DoDelay(this.Delay.GetValue(effectParams), effectParams);
      Ship sourceShip = effectParams.Get<Ship>(HitEffectParam.SourceShip);
      Ship targetShip = effectParams.GetOptional<Ship>(HitEffectParam.TargetShip);
      float effectScale = effectParams.GetOptional<float>(HitEffectParam.EffectScale, 1f);
      int amountPerPart = this.AmountPerPart.GetValue(effectParams);
      float fractionPerPart = this.FractionPerPart.GetValue(effectParams);
      float radius = this.Radius.GetValue(effectParams);
      // The values are read after the delay. The effect stops when both the flat and fractional
      // amounts are zero, or when the radius is not positive.
      if ((amountPerPart == 0 && fractionPerPart.Equals(0f)) || radius <= 0f)
        return;
      Circle area = new Circle(loc, radius);
      using (TempList<Ship> ships = TempList<Ship>.Alloc())
      {
        effectParams.Sim.Ships.FindIntersectingWith((I2DShape) area, true, (ICollection<Ship>) ships);
        foreach (Ship ship in (List<Ship>) ships)
        {
          // The centre is converted into this ship's local space so that grid cell coordinates
          // line up with the Parts indexer.
          Vector2D localLoc = ship.Physics.TransformPointFromWorld(loc);
          using (ship.Sim.PushCurrentActionSourcePlayer(effectParams))
            this.DrainAmmoFrom(ship, sourceShip, targetShip, localLoc, amountPerPart, fractionPerPart, radius, effectScale, this.Falloff.GetValue(effectParams), effectParams.Buffs);
        }
      }
    }

    private void DrainAmmoFrom(
      Ship ship,
      Ship sourceShip,
      Ship targetShip,
      Vector2D loc,
      int amountPerPart,
      float fractionPerPart,
      float radius,
      float drainFactor,
      float falloff,
      Dictionary<BuffType, float> buffs)
    {
      // Uses the same friendly and invulnerability checks as the single-part drain, applied to
      // each ship in the area.
      if (!this.AllowFriendlyDrain && sourceShip != null && !ship.CanBeDamagedBy(sourceShip, targetShip) || ship.IsInvulnerable)
        return;
      // These bounds are the cells the circle's bounding box touches. For a centre of (3.2, 4.7)
      // and radius 1.5, x runs from 1 to 4 and y runs from 3 to 6.
      int minX = (int) Mathx.Floor(loc.X - radius);
      int maxX = (int) Mathx.Floor(loc.X + radius);
      int minY = (int) Mathx.Floor(loc.Y - radius);
      int maxY = (int) Mathx.Floor(loc.Y + radius);
      float radiusSquared = radius.Squared();
      using (TempDictionary<Part, int> tempDictionary = TempDictionary<Part, int>.Alloc())
      {
        for (int y = minY; y <= maxY; ++y)
        {
          for (int x = minX; x <= maxX; ++x)
          {
            Vector2D cellCenter = new Vector2D((float) x + 0.5f, (float) y + 0.5f);
            float distanceSquared = cellCenter.DistanceSquaredTo(loc);
            // A cell counts only if its centre lies strictly inside the circle.
            if (distanceSquared < radiusSquared)
            {
              // A part covering several cells is found once per cell, which is why amounts are
              // gathered per part in a dictionary.
              Part part = ship.Parts[x, y, PartRectType.Physical];
              if (part != null)
              {
                float distance = Mathx.Sqrt(distanceSquared);
                // InverseLerp from radius to 0 gives 1 at the centre and 0 at the edge. With
                // radius 2, distance 1 and falloff 2, strength is 0.5² = 0.25, so AmountPerPart 20
                // at scale 1 drains 5.
                float strength = Mathx.Pow(Mathx.InverseLerp(radius, 0.0f, distance), falloff);
                int drain = (int) (amountPerPart * strength * drainFactor);
                // The fractional part adds a share of each matching storage's MaxAmmo. Fraction
                // 0.1, strength 0.25 and MaxAmmo 40 add 1.
                if (!fractionPerPart.Equals(0f))
                {
                  foreach (AmmoStorage storage in AmmoStorage.GetAllOnPart(part))
                  {
                    if (storage.AmmoTypeIndex == this.AmmoTypeIndex)
                      drain += (int) (fractionPerPart * strength * drainFactor * storage.MaxAmmo);
                  }
                }
                if (drain != 0)
                {
                  int existing;
                  int merged;
                  // Only the strongest cell reading is kept, not the sum: the largest value for
                  // drains and the most negative for refills. A large part is therefore affected
                  // once, at the strength of its nearest cell.
                  if (((Dictionary<Part, int>) tempDictionary).TryGetValue(part, out existing))
                  {
                    if (drain >= 0)
                      merged = Mathx.Max(drain, existing);
                    else
                      merged = Mathx.Min(drain, existing);
                  }
                  else
                    merged = drain;
                  ((Dictionary<Part, int>) tempDictionary)[part] = merged;
                }
              }
            }
          }
        }
        // Only nonzero amounts were stored, so every entry here has a nonzero amount.
        foreach (KeyValuePair<Part, int> keyValuePair in (Dictionary<Part, int>) tempDictionary)
        {
          Part part;
          int amount;
          keyValuePair.Deconstruct<Part, int>(out part, out amount);
          int remaining = amount;
          foreach (AmmoStorage storage in AmmoStorage.GetAllOnPart(part))
          {
            if (storage.AmmoTypeIndex == this.AmmoTypeIndex)
            {
              int drained;
              // A positive amount empties matching storages in order, and a negative amount fills
              // them toward MaxAmmo. Each stops once the amount is used up.
              if (amount >= 0)
              {
                drained = Mathx.Min(remaining, storage.Ammo);
                storage.Ammo -= drained;
                remaining -= drained;
                if (remaining > 0)
                  continue;
                break;
              }
              else
              {
                int refilled = Mathx.Max(remaining, storage.Ammo - storage.Rules.MaxAmmo);
                storage.Ammo -= refilled;
                remaining -= refilled;
                if (remaining >= 0)
                  break;
              }
            }
          }
          // The division is safe because amount is never zero here.
          if (remaining != amount && this.MediaEffectsOnDrain != null)
          {
            using (DataStack.PushStackFrame<Part>(part))
            {
              MediaEffectParams mediaParams = new MediaEffectParams(ship.Sim, buffs);
              Vector2D location = ship.TransformPointToWorld(((Rect) part.Rect).Center);
              Direction direction = ship.TransformRotationToWorld(part.Direction);
              mediaParams.Set<Vector2D>(MediaEffectParam.InheritVelocity, (Vector2D) part.Ship.Physics.Body.GetLinearVelocityFromWorldPoint((Microsoft.Xna.Framework.Vector2) location));
              // Intensity is the share of the part's amount that actually moved, for example 0.6
              // when 3 of 5 were drained.
              mediaParams.Set<float>(MediaEffectParam.Intensity, 1f - (float) remaining / (float) amount);
              mediaParams.Set<float>(MediaEffectParam.RoofOpacity, part.Ship.Renderer.RoofOpacity);
              this.MediaEffectsOnDrain.PlayOneShot(ship.Sim, location, direction, (IMediaEffectParams) mediaParams);
            }
          }
        }
      }
    }
  }
}
