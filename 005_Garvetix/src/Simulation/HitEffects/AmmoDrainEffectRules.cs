/*
 * Drains or refills ammunition of one type in the storages on the single part a hit lands on, then
 * optionally plays a media effect scaled by how much of the requested amount actually moved. A
 * positive amount removes ammo and a negative one adds it, walking the part's drainable storages
 * in order until the amount is used up or the storages run out. Shield hits are ignored unless
 * TreatShieldAsPart is set, and the filter decides which ship and part qualify.
 */
using System;
using Garvetix.Bullets;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Simulation.HitEffects;

[SerialDerivedType(TypeName = "AmmoDrain")]
[ReflectivePortableHashing(Explicit = true)]
[ReflectiveSerialization(Explicit = true)]
class AmmoDrainEffectRules : HitEffectRules
{
    [Serialize]
    [PortableHash]
    public ID<AmmoRules> AmmoType;
    [Serialize]
    [PortableHash]
    public BuffableInt Amount;
    [Serialize(Optional = true)]
    [PortableHash]
    public bool TreatShieldAsPart;

    [Serialize(Optional = true, ReadContentOnly = true)]
    [PortableHash]
    public readonly EffectFilter Filter = new(EffectFilter.Defaults.Enemy);
    [Serialize(Optional = true)]
    public MultiMediaEffectRules? MediaEffectsOnDrain;

    public override void DoEffect(HitEffectParams effectParams)
    {
        if (effectParams is null)
            throw new ArgumentNullException(nameof(effectParams));

        // A hit with no part, or a part not attached to a ship, has no storages to act on.
        if (effectParams.HitPart?.Ship is null)
            return;

        if (!TreatShieldAsPart && effectParams.HitShield != null)
            return;

        var hitShip = effectParams.HitPart.Ship;

        if(Filter.ValidateHitShipAndPart(effectParams.HitPart, effectParams.SourceShip, effectParams.TargetShip))
        {
            // The buffed amount is scaled by EffectScale and truncated toward zero; for example 7
            // * 0.5 = 3.5 becomes 3.
            int fullAmt = (int)(Amount.GetValue(effectParams) * effectParams.EffectScale);
            int remainingAmt = fullAmt;

            // The frame is pushed for the whole ammo loop and popped when disposed, before the
            // media effect is built.
            using (var playerFrame = effectParams.Sim.PushCurrentActionSourcePlayer(effectParams))
            {
                foreach(BaseAmmoStorage ammoStorage in BaseAmmoStorage.GetAllOfTypeOnPart(AmmoType, effectParams.HitPart))
                {
                    if (!ammoStorage.Rules.IsDrainable)
                        continue;

                    if(fullAmt >= 0)
                    {
                        // Take at most what the storage holds; with 10 remaining and 4 stored, 4
                        // is taken, 6 remain, and the next storage is tried.
                        int toDrain = Mathx.Min(remainingAmt, ammoStorage.Ammo);
                        ammoStorage.AddAmmo(-toDrain);
                        remainingAmt -= toDrain;
                        if (remainingAmt <= 0)
                            break;
                    }
                    else
                    {
                        // Ammo - MaxAmmo is minus the free space, so Max picks the smaller refill;
                        // with -10 remaining, 8 of 12 stored, toAdd is -4, the storage gains 4 and
                        // -6 remain.
                        int toAdd = Mathx.Max(remainingAmt, ammoStorage.Ammo - ammoStorage.MaxAmmo);
                        ammoStorage.AddAmmo(-toAdd);
                        remainingAmt -= toAdd;
                        if (remainingAmt >= 0)
                            break;
                    }
                }
            }

            // Plays only if some ammo moved; a zero amount leaves remainingAmt equal to fullAmt,
            // which also keeps the division below from dividing by zero.
            if(remainingAmt != fullAmt && MediaEffectsOnDrain != null)
            {
                // The hit part stays on the data stack while the media effect is allocated and
                // played.
                using var ammoPart = DataStack.PushStackFrame(effectParams.HitPart);
                var worldPos = hitShip.TransformPointToWorld(((Rect)effectParams.HitPart.Rect).Center);
                var worldRot = hitShip.TransformRotationToWorld(effectParams.HitPart.Direction);
                var mediaFx = MultiMediaEffectNode.Alloc(MediaEffectsOnDrain, effectParams.Sim,
                    worldPos, worldRot);

                mediaFx.Parameters.AddBuffs(effectParams.Buffs);
                mediaFx.Parameters.FrameOfReference =
                    effectParams.HitPart.Ship.Physics.Body.GetLinearVelocityFromWorldPoint(worldPos);
                // Intensity is the fraction actually moved: full 10 with 6 left over gives 0.4.
                mediaFx.Parameters.Intensity = 1 - (float)remainingAmt / fullAmt;
                mediaFx.Parameters.RoofOpacity = hitShip.Renderer.RoofOpacity;
                mediaFx.Parameters.SourceLocation = effectParams.WorldPoint;
                mediaFx.PlayOneShot();
            }
        }
    }
}
