/*
 * Starts a fire, by chance, on the part a hit lands on. The hit counts only if the filter accepts
 * the hit part and, unless TreatShieldAsPart is set, no shield was hit. A draw from the ship's
 * random source against the scaled FireChance then decides whether a fire starts. The fire is
 * placed in the hit cell, but only if that cell can take one.
 */
using System;
using Garvetix;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Garvetix.Simulation;

namespace Garvetix.Simulation.HitEffects
{
	[ReflectiveSerialization(Explicit=true), ReflectivePortableHashing(Explicit=true), SerialDerivedType("Fire")]
	internal class FireEffectRules : HitEffectRules
	{
		public override void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null)
			{
				throw new ArgumentNullException("effectParams");
			}
			if (!this.Filter.ValidateHitShipAndPart(effectParams.HitPart, effectParams.SourceShip, effectParams.TargetShip))
			{
				return;
			}
			if (!this.TreatShieldAsPart && effectParams.HitShield != null)
			{
				return;
			}
			// Chance is scaled by effect scale; 0.3 at scale 0.5 gives 0.15. The mode scales it
			// too, by who hits whom.
			float fireChance = this.FireChance.GetValue(effectParams) * effectParams.EffectScale
				* effectParams.Sim.Mode.GetFireChanceFactor(effectParams.SourcePlayerIndex, effectParams.HitPart.Ship.Metadata.PlayerIndex);
			if (effectParams.HitPart.Ship.Rand.Single() < fireChance)
			{
				// The hit point goes into ship space and is turned into a cell clamped into the
				// part's physical rect, so the fire lands on the hit part even when the point sits
				// just outside it.
				Vector2 loc = effectParams.HitPart.Ship.Physics.TransformPointFromWorld(effectParams.WorldPoint);
				IntVector2 cell = effectParams.HitPart.PhysicalRect.ClampPoint(Ship.GetCellFromShipLoc(loc));
				if (effectParams.HitPart.Ship.Fires.CanAddFireAt(cell))
				{
					// While the fire is added, the current action source player comes from these
					// params.
					using (effectParams.HitPart.Ship.Sim.PushCurrentActionSourcePlayer(effectParams))
					{
						effectParams.HitPart.Ship.Fires.AddFire(cell);
					}
				}
			}
		}

        [Serialize, PortableHash]
        public BuffableFloat FireChance;

        /// <summary>
        /// When set, hits on shields can start fires too.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
		public bool TreatShieldAsPart;

		[Serialize(Optional=true, ReadContentOnly=true), PortableHash]
		public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.Enemy);
	}
}
