/*
 * After an optional delay, drains or refills ammo of one type on every part inside a circle,
 * across every ship the circle touches that passes the filter. The radius is scaled by EffectScale
 * raised to RadiusEffectScaleExponent. For each ship, grid cells inside the circle are sampled; a
 * part's amount combines a flat amount and a fraction of its drainable storages' capacity, both
 * weakened with distance by a falloff curve, and the strongest sample per part is kept. These
 * per-part totals are then applied storage by storage, with an optional media effect for each part
 * that changed.
 */
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Simulation.MediaEffects;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling;
using Halfling.Pooling;
using System.Collections.Generic;
using System;

namespace Garvetix.Simulation.HitEffects;

[SerialDerivedType(TypeName = "AreaAmmoDrain")]
[ReflectivePortableHashing(Explicit = true)]
[ReflectiveSerialization(Explicit = true)]
class AreaAmmoDrainEffectRules : HitEffectRules
{
    [Serialize]
    [PortableHash]
    public ID<AmmoRules> AmmoType;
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
    public float RadiusEffectScaleExponent;
    [Serialize(Optional = true)]
    [PortableHash]
    public BuffableFloat Falloff = 1;

    [Serialize(Optional = true, ReadContentOnly = true)]
    [PortableHash]
    public readonly EffectFilter Filter = new(EffectFilter.Defaults.Enemy);
    [Serialize(Optional = true)]
    public MultiMediaEffectRules? MediaEffectsOnDrain;

    /// <summary>
    /// Being async void, the method returns to its caller at the first await, so nothing after the
    /// delay can be awaited by the caller.
    /// </summary>
    public override async void DoEffect(HitEffectParams effectParams)
    {
        if (effectParams is null)
            throw new ArgumentNullException(nameof(effectParams));

        var amountPer = AmountPerPart.GetValue(effectParams);
        var fractionPer = FractionPerPart.GetValue(effectParams);

        // For example EffectScale 4 with exponent 0.5 doubles the radius.
        float radiusScale = Mathx.Pow(effectParams.EffectScale, RadiusEffectScaleExponent);
        float radius = Radius.GetValue(effectParams) * radiusScale;

        // The negated comparison also rejects a NaN radius.
        if ((amountPer == 0 && fractionPer.Equals(0)) || !(radius > 0))
            return;

        // Holds the parameters across the await and releases them when the method exits.
        using var paramRetainer = effectParams.Retain();

        // The circle's centre is the location DoDelay returns, given the hit point, hit ship and
        // delay.
        var loc = await DoDelay(Delay.GetValue(effectParams), effectParams.WorldPoint, effectParams.HitShip, effectParams.Sim);
        var shape = new Circle(loc, radius);
        using var ships = TempList<Ship>.Alloc();
        effectParams.Sim.Ships.FindIntersectingWith(shape, true, ships);

        foreach (var ship in ships)
        {
            //check this before setting the player frame
            if (!Filter.ValidateHitShip(ship, effectParams.SourceShip, effectParams.TargetShip))
                continue;

            // The centre is moved into the ship's local space, where parts are looked up by
            // integer cell position.
            var shipLoc = ship.Physics.TransformPointFromWorld(loc);
            using var playerFrame = ship.Sim.PushCurrentActionSourcePlayer(effectParams);
            DrainAmmoFrom(ship, shipLoc, effectParams.SourceShip, effectParams.TargetShip,
                amountPer, fractionPer, radius, effectParams.EffectScale, Falloff.GetValue(effectParams), effectParams.Buffs);
        }
    }

    /// <summary>
    /// Computes one signed amount per part of the ship inside the circle around loc (ship-local),
    /// then applies each amount to that part's drainable storages.
    /// </summary>
    private void DrainAmmoFrom(Ship ship, Vector2 loc, Ship? sourceShip, Ship targetShip,
        int amountPerPart, float fractionPerPart, float radius, float drainFactor, float falloff,
        Dictionary<BuffType, float> buffs)
    {
        // Cell bounds cover the circle's bounding box; loc.X 3.2 with radius 1.5 gives columns 1
        // to 4.
        int minX = (int)Mathx.Floor(loc.X - radius);
        int maxX = (int)Mathx.Floor(loc.X + radius);

        int minY = (int)Mathx.Floor(loc.Y - radius);
        int maxY = (int)Mathx.Floor(loc.Y + radius);

        float radiusSquared = radius.Squared();

        using var partsAmounts = TempDictionary<Part, int>.Alloc();

        for(int y = minY; y <= maxY; ++y)
        {
            for(int x = minX; x <= maxX; ++x)
            {
                // Each cell is tested at its centre and counts only if that centre lies strictly
                // inside the circle.
                var sample = new Vector2(x + 0.5f, y + 0.5f);
                float distSquared = sample.DistanceSquaredTo(loc);
                if(distSquared < radiusSquared)
                {
                    var part = ship.Parts[x, y, PartRectType.Physical];
                    if(part != null && Filter.ValidateHitShipAndPart(part, sourceShip, targetShip))
                    {
                        float dist = Mathx.Sqrt(distSquared);
                        // InverseLerp gives 1 at the centre and 0 at the edge; with radius 4,
                        // distance 1 and falloff 2 the factor is 0.75 squared, 0.5625.
                        float factor = Mathx.Pow(Mathx.InverseLerp(radius, 0, dist), falloff);

                        int amount = (int)(amountPerPart * factor * drainFactor);
                        if(!fractionPerPart.Equals(0))
                        {
                            foreach (BaseAmmoStorage ammoStorage in BaseAmmoStorage.GetAllOfTypeOnPart(AmmoType, part))
                            {
                                if (ammoStorage.Rules.IsDrainable)
                                {
                                    // Adds the fraction of each drainable storage's capacity; 0.25
                                    // * 0.5 * 1 * 40 adds 5.
                                    amount += (int)(fractionPerPart * factor * drainFactor * ammoStorage.MaxAmmo);
                                }
                            }
                        }

                        if(amount != 0)
                        {
                            partsAmounts.TryGetValue(part, out int prev);
                            // A part covering several cells keeps its strongest sample rather than
                            // the sum, so large parts are not drained once per cell; negative
                            // amounts keep the most negative.
                            partsAmounts[part] = amount < 0 ? Mathx.Min(amount, prev) : Mathx.Max(amount, prev);
                        }
                    }
                }
            }
        }

        foreach(var (part, fullAmt) in partsAmounts)
        {
            // Same storage walk as the single-part drain: positive amounts stop at what storages
            // hold, negative ones at their free space.
            int remainingAmt = fullAmt;
            foreach (BaseAmmoStorage ammoStorage in BaseAmmoStorage.GetAllOfTypeOnPart(AmmoType, part))
            {
                if (ammoStorage.Rules.IsDrainable)
                {
                    if (fullAmt >= 0)
                    {
                        int toDrain = Mathx.Min(remainingAmt, ammoStorage.Ammo);
                        ammoStorage.AddAmmo(-toDrain);
                        remainingAmt -= toDrain;
                        if (remainingAmt <= 0)
                            break;
                    }
                    else
                    {
                        int toAdd = Mathx.Max(remainingAmt, ammoStorage.Ammo - ammoStorage.MaxAmmo);
                        ammoStorage.AddAmmo(-toAdd);
                        remainingAmt -= toAdd;
                        if (remainingAmt >= 0)
                            break;
                    }
                }
            }

            if (remainingAmt != fullAmt && MediaEffectsOnDrain != null)
            {
                using var ammoPart = DataStack.PushStackFrame(part);
                var worldPos = ship.TransformPointToWorld(((Rect)part.Rect).Center);
                var worldRot = ship.TransformRotationToWorld(part.Direction);
                var mediaFx = MultiMediaEffectNode.Alloc(MediaEffectsOnDrain, ship.Sim,
                    worldPos, worldRot);

                mediaFx.Parameters.AddBuffs(buffs);
                mediaFx.Parameters.FrameOfReference =
                    part.Ship.Physics.Body.GetLinearVelocityFromWorldPoint(worldPos);
                // The fraction of this part's amount that actually moved.
                mediaFx.Parameters.Intensity = 1 - (float)remainingAmt / fullAmt;
                mediaFx.Parameters.RoofOpacity = part.Ship.Renderer.RoofOpacity;
                // For area effects, the source location is the centre of the drain, as a world
                // point.
                mediaFx.Parameters.SourceLocation = ship.TransformPointToWorld(loc);
                mediaFx.PlayOneShot();
            }
        }
    }
}
