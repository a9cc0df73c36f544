using System;
using System.Collections.Generic;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Garvetix.Bullets;
using Garvetix.Bullets.Hits;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Defenses;

#pragma warning disable 1591

namespace Garvetix.Simulation.HitEffects
{
	///<summary>
	/// Represents one rule that defines an action that occurs when a certain Hit occurs.
	///</summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "PartAreaDamage")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class PartAreaDamageEffectRules : HitEffectRules
	{
		#region Properties
		/// <summary>Damage per tile vs. Operational Parts. (int >= 0)</summary>
		[Serialize]
		[PortableHash]
		public BuffableInt DamageVsOperationalPerTile;

		/// <summary>[optional] Smoothing factor for damage distribution vs. Operational Parts (e.g. 0=uniform, 1=linear, 2=quadratic, ...). (float >= 0, default=1)</summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableFloat DamageVsOperationalFalloff = 1f;

		/// <summary>Max Radius vs. Operational Parts. (float >= 0)</summary>
		[Serialize]
		[PortableHash]
		public BuffableFloat RadiusVsOperational;

		/// <summary>Damage per tile vs. Structure. (int >= 0)</summary>
		[Serialize]
		[PortableHash]
		public BuffableInt DamageVsStructurePerTile;

		/// <summary>[optional] Smoothing factor for damage distribution vs. Structure (e.g. 0=uniform, 1=linear, 2=quadratic, ...). (float >= 0, default=1)</summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableFloat DamageVsStructureFalloff = 1f;

		/// <summary>Max Radius vs. Structure. (float >= 0)</summary>
		[Serialize]
		[PortableHash]
		public BuffableFloat RadiusVsStructure;

		/// <summary>[optional] Amount of time to wait until actually doing the damage. (Time >= 0)</summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableTime Delay;

		/// <summary>[optional] Allow damage caused by this effect to harm ships with the same or allied factions. (default = false)</summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public bool AllowFriendlyDamage;
		#endregion

		#region  Do Effect
		/// <summary>
		/// Runs as async void, so the effect finishes after DoEffect returns whenever Delay is
		/// non-zero, and any exception after the await is not seen by the caller. The blast centre
		/// used is the location returned by DoDelay, not necessarily the original hit point.
		/// </summary>
		public override async void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null)
				throw new ArgumentNullException("effectParams");

			Vector2D loc = await DoDelay(Delay.GetValue(effectParams), effectParams);
			Ship sourceShip = effectParams.Get<Ship>(HitEffectParam.SourceShip);
			Ship targetShip = effectParams.GetOptional<Ship>(HitEffectParam.TargetShip, null);
			float effectScale = effectParams.GetOptional<float>(HitEffectParam.EffectScale, 1f);
			int damagePerTileVsOperational = DamageVsOperationalPerTile.GetValue(effectParams);
			float radiusVsOperational = RadiusVsOperational.GetValue(effectParams);
			// A zero damage or non-positive radius skips this pass entirely. Negative damage still
			// runs and adds negative amounts per part.
			if (damagePerTileVsOperational != 0 && radiusVsOperational > 0f)
			{
				var boundary = new Circle(loc, radiusVsOperational);
				using (var targetShips = TempList<Ship>.Alloc())
				{
					// Each ship touching the circle is handled separately. The operational and
					// structural passes look up ships again, so each pass can find a different
					// set.
					effectParams.Sim.Ships.FindIntersectingWith(boundary, true, targetShips, false, null);
					foreach (Ship shipInBlastRadius in targetShips)
					{
						// Tile indices below are in ship-local space, so the world point is
						// converted per ship.
						Vector2D localLoc = shipInBlastRadius.Physics.TransformPointFromWorld(loc);
						// Damage dealt inside this scope is attributed to the player behind
						// effectParams.
						using (shipInBlastRadius.Sim.PushCurrentActionSourcePlayer(effectParams))
						{
							// The falloff is read per ship, so a buffed value can differ between
							// ships.
							DoDamageAgainstType(shipInBlastRadius, sourceShip, targetShip, localLoc, damagePerTileVsOperational, radiusVsOperational, DamageVsOperationalFalloff.GetValue(effectParams), effectScale, HealthType.Operational);
						}
					}
				}
			}
			// The structural pass always runs after the operational pass, so parts destroyed in
			// the first pass are already hit before this one.
			int damagePerTileVsStructure = DamageVsStructurePerTile.GetValue(effectParams);
			float radiusVsStructure = RadiusVsStructure.GetValue(effectParams);
			if (damagePerTileVsStructure != 0 && radiusVsStructure > 0f)
			{
				var boundary = new Circle(loc, radiusVsStructure);
				using (var targetShips = TempList<Ship>.Alloc())
				{
					effectParams.Sim.Ships.FindIntersectingWith(boundary, true, targetShips, false, null);
					foreach (Ship shipInBlastRadius in targetShips)
					{
						Vector2D localLoc = shipInBlastRadius.Physics.TransformPointFromWorld(loc);
						using (shipInBlastRadius.Sim.PushCurrentActionSourcePlayer(effectParams))
						{
							DoDamageAgainstType(shipInBlastRadius, sourceShip, targetShip, localLoc, damagePerTileVsStructure, radiusVsStructure, DamageVsStructureFalloff.GetValue(effectParams), effectScale, HealthType.Structural);
						}
					}
				}
			}
		}

		/// <summary>
		/// Spreads damagePerTile over every tile whose centre lies strictly inside the radius. Each
		/// tile adds damage to the part covering it, so a part spanning several tiles takes the
		/// sum.
		/// </summary>
		void DoDamageAgainstType(
			Ship ship,
			Ship sourceShip,
			Ship targetShip,
			Vector2D loc,
			int damagePerTile,
			float radius,
			float falloff,
			float dmgFactor,
			HealthType healthType)
		{
			// The friendly-damage check is skipped when there is no source ship.
			if (!AllowFriendlyDamage && sourceShip != null)
				if (!ship.CanBeDamagedBy(sourceShip, targetShip))
					return;
			if (ship.IsInvulnerable)
				return;
			// The bounding square of tiles; for loc.X = 3.2 and radius 1.5, the columns run from 1
			// to 4.
			int xStart = (int)Mathx.Floor(loc.X - radius);
			int xEnd = (int)Mathx.Floor(loc.X + radius);
			int yStart = (int)Mathx.Floor(loc.Y - radius);
			int yEnd = (int)Mathx.Floor(loc.Y + radius);
			float radiusSquared = radius.Squared();

			using (var damagesSoFar = TempDictionary<Part, int>.Alloc())
			{
				// Identify parts to damage, and gather up how much damage each is to sustain
				for (int y = yStart; y <= yEnd; ++y)
				{
					for (int x = xStart; x <= xEnd; ++x)
					{
						// Distance is measured to the tile centre, so a tile counts only if its
						// centre is within the circle.
						var curLoc = new Vector2D(x + 0.5f, y + 0.5f);
						float distSquared = curLoc.DistanceSquaredTo(loc);
						// Strict comparison: a tile centre exactly on the edge gets nothing. That
						// tile would get zero from the falloff anyway.
						if (distSquared < radiusSquared)
						{
							Part part = ship.Parts[x, y, PartRectType.Physical];
							if (part == null)
								continue;
							if (part.Rules.HealthType != healthType)
								continue;

							float dist = Mathx.Sqrt(distSquared);
							// Normalised closeness: 1 at the centre, 0 at the edge. With radius 2
							// and dist 1, nf is 0.5 and falloff 2 gives a multiplier of 0.25.
							float nf = Mathx.InverseLerp(radius, 0f, dist);
							float falloffMul = Mathx.Pow(nf, falloff);
							float blockFactor = GetAreaDamageBlockFactor(ship, loc, new IntVector2D(x, y));

							// Truncates per tile, so small per-tile values can round to zero and
							// are dropped. For example, 10 * 0.25 * 1 * 1 gives 2.5, which becomes
							// 2.
							int dmgAdd = (int)(damagePerTile * falloffMul * dmgFactor * blockFactor);
							if (dmgAdd != 0)
							{
								int oldDmg;
								// A part seen for the first time gets 0 from TryGetValue, so its
								// first tile just sets the value.
								damagesSoFar.TryGetValue(part, out oldDmg);
								damagesSoFar[part] = oldDmg + dmgAdd;
							}
						}
					}
				}

				using (var damagesSoFarList = TempList<KeyValuePair<Part, int>>.Alloc())
				{
					damagesSoFarList.AddRange(damagesSoFar);
					// Parts are hit in a fixed order rather than dictionary order. This keeps the
					// results repeatable across machines.
					damagesSoFarList.Sort((kvp1, kvp2) => CommonBasePartsManager<Part>.CompareParts(kvp1.Key, kvp2.Key));

					foreach (var (part, damagePerTile2) in damagesSoFarList)
					{
						// Each part gets one OnHit with its summed damage, not one hit per tile.
						part.OnHit(damagePerTile2);
					}
				}
			}
		}
		#endregion
	}
	/// <summary>
	/// Represents one rule that defines an action that occurs when a certain Hit occurs.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "PartDamage")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class PartDamageEffectRules : HitEffectRules
	{
		#region Properties
		/// <summary>Amount of flat damage to inflict on part. (int &gt;= 0)</summary>
		[Serialize]
		[PortableHash]
		public BuffableInt Damage;
		/// <summary>
		/// [optional] Allow damage caused by this effect to harm ships with the same or allied factions. (bool, default = false)
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public bool AllowFriendlyDamage;
		/// <summary>
		/// [optional] Bullet damage pool to draw additional damage from. (BulletComponentID, default = null)
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public BulletComponentID? DamagePool;
		/// <summary>
		/// [optional] Apply damage from the bullet's damage pool before the normal Damage. (bool, default = false)
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public bool DoPooledDamageFirst;

		#endregion

		#region  Do Effect
		/// <summary>
		/// Applies flat damage and, optionally, bullet-pool damage to the single part that was hit.
		/// </summary>
		public override void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null)
				throw new ArgumentNullException("effectParams");

			Ship sourceShip = effectParams.Get<Ship>(HitEffectParam.SourceShip);
			Ship targetShip = effectParams.GetOptional<Ship>(HitEffectParam.TargetShip, null);
			Ship hitShip = effectParams.GetOptional<Ship>(HitEffectParam.HitShip, null);
			Part hitPart = effectParams.GetOptional<Part>(HitEffectParam.HitPart, null);
			float effectScale = effectParams.GetOptional<float>(HitEffectParam.EffectScale, 1f);

			void _DoBaseDamage()
			{
				// Each step checks health again, so whichever step runs second is skipped if the
				// first one destroyed the part.
				if (hitPart.Health > 0)
				{
					// Truncates after scaling; 7 damage at scale 0.5 gives 3.
					int dmg = (int)(Damage.GetValue(effectParams) * effectScale);
					hitPart.OnHit(dmg);
				}
			}

			void _DoPooledDamage()
			{
				if (DamagePool.HasValue && hitPart.Health > 0)
				{
					// A source bullet must be present whenever DamagePool is set. The pool
					// component must be a BulletDamagePool, or the cast throws.
					Bullet bullet = effectParams.Get<Bullet>(HitEffectParam.SourceBullet);
					var pool = (BulletDamagePool)bullet.ComponentsByID[DamagePool.Value];

					if (pool.DamageRemaining > 0)
					{
						// Damage is capped at the part's remaining health, so overkill is not
						// taken from the pool.
						int usedDamage = Mathx.Min(hitPart.Health, (int)(pool.DamageRemaining * effectScale));
						hitPart.OnHit(usedDamage);

						// Converts back to unscaled pool units, rounding up. At scale 0.5, dealing
						// 3 costs the pool 6; at scale 0.3, dealing 1 costs ceil(3.33), which is
						// 4. A zero scale yields 0 here and makes the divide non-finite.
						pool.DamageRemaining -= (int)Mathx.Ceiling(usedDamage / effectScale);
					}
				}
			}

			// A part with no ship is treated like a miss.
			if (hitShip == null || hitPart?.Ship == null)
				return;
			if (!AllowFriendlyDamage && sourceShip != null
				&& !hitShip.CanBeDamagedBy(sourceShip, targetShip))
				return;
			if (hitShip.IsInvulnerable)
				return;

			using (hitShip.Sim.PushCurrentActionSourcePlayer(effectParams))
			{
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
		#endregion
	}
	/// <summary>
	/// Represents one rule that defines an action that occurs when a certain Hit occurs.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "PartFire")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class PartFireEffectRules : HitEffectRules
	{
		#region Properties
		/// <summary>Chance a fire will break out as a result of this Hit effect. (float)</summary>
		[Serialize]
		[PortableHash]
		public BuffableFloat FireChance;
		/// <summary>
		/// [optional] Allow fires caused by this effect to harm ships with the same or allied factions. (default = false)
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public bool AllowFriendlyFires;
		#endregion

		#region  Do Effect
		/// <summary>
		/// Rolls for a fire at the hit point; only one fire at most per hit.
		/// </summary>
		public override void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null)
				throw new ArgumentNullException("effectParams");

			Ship sourceShip = effectParams.Get<Ship>(HitEffectParam.SourceShip);
			Ship targetShip = effectParams.GetOptional<Ship>(HitEffectParam.TargetShip, null);
			Ship hitShip = effectParams.GetOptional<Ship>(HitEffectParam.HitShip, null);
			Part hitPart = effectParams.GetOptional<Part>(HitEffectParam.HitPart, null);
			float effectScale = effectParams.GetOptional<float>(HitEffectParam.EffectScale, 1f);

			if (hitShip == null || hitShip.IsInvulnerable)
				return;
			if (!AllowFriendlyFires && sourceShip != null
				&& !hitShip.CanBeDamagedBy(sourceShip, targetShip))
				return;

			// Factor the FireChance by the effect scale
			float fireChance = FireChance.GetValue(effectParams) * effectScale;
			// Uses the hit ship's random generator, so the result depends on that ship's random
			// sequence.
			if (hitShip.Rand.Single() < fireChance)
			{
				Vector2D targetLocalWorldLoc = hitShip.Physics.TransformPointFromWorld(effectParams.WorldPoint);

				IntVector2D cell = Ship.GetCellFromShipLoc(targetLocalWorldLoc);
				// Moves the cell onto the hit part, in case the world point rounds to a cell just
				// outside the part.
				if (hitPart != null)
					cell = hitPart.PhysicalRect.ClampPoint(cell);
				// Cells where a fire cannot be added are skipped silently; the roll is still used
				// up.
				if (hitShip.Fires.CanAddFireAt(cell))
				{
					using (hitShip.Sim.PushCurrentActionSourcePlayer(effectParams))
					{
						hitShip.Fires.AddFire(cell);
					}
				}
			}
		}
		#endregion
	}

	/// <summary>
	/// Represents one rule that defines an action that occurs when a certain Hit occurs.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "ShieldDamage")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class ShieldDamageEffectRules : HitEffectRules
	{
		#region Properties
		/// <summary>Amount of damage to inflict on shield. (int &gt;= 0)</summary>
		[Serialize]
		[PortableHash]
		public BuffableInt Damage;
		/// <summary>
		/// [optional] Allow damage caused by this effect to harm ships with the same or allied factions. (bool, default = false)
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public bool AllowFriendlyDamage;
		/// <summary>
		/// [optional] Bullet damage pool to draw additional damage from. (BulletComponentID, default = null)
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public BulletComponentID? DamagePool;
		/// <summary>
		/// [optional] Apply damage from the bullet's damage pool before the normal Damage. (bool, default = false)
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public bool DoPooledDamageFirst;

		#endregion

		#region  Do Effect
		/// <summary>
		/// Same flow as PartDamage but against an arc shield. Base damage requires the shield to be
		/// operational, while pooled damage requires effective health above zero.
		/// </summary>
		public override void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null)
				throw new ArgumentNullException("effectParams");

			Ship sourceShip = effectParams.Get<Ship>(HitEffectParam.SourceShip);
			Ship targetShip = effectParams.GetOptional<Ship>(HitEffectParam.TargetShip, null);
			Ship hitShip = effectParams.GetOptional<Ship>(HitEffectParam.HitShip, null);
			ArcShield hitShield = effectParams.GetOptional<ArcShield>(HitEffectParam.HitShield, null);
			float effectScale = effectParams.GetOptional<float>(HitEffectParam.EffectScale, 1f);

			void _DoBaseDamage()
			{
				if (hitShield.IsOperational)
				{
					int dmg = (int)(Damage.GetValue(effectParams) * effectScale);
					hitShield.OnHit(effectParams.WorldPoint, dmg);
				}
			}

			void _DoPooledDamage()
			{
				if (DamagePool.HasValue && hitShield.EffectiveHealth > 0)
				{
					Bullet bullet = effectParams.Get<Bullet>(HitEffectParam.SourceBullet);
					var pool = (BulletDamagePool)bullet.ComponentsByID[DamagePool.Value];

					if (pool.DamageRemaining > 0)
					{
						// Pooled damage is not multiplied by effectScale here, unlike the part
						// version. The pool is reduced by exactly the amount dealt, capped at the
						// shield's effective health.
						int usedDamage = Mathx.Min(hitShield.EffectiveHealth, pool.DamageRemaining);
						hitShield.OnHit(effectParams.WorldPoint, usedDamage);
						pool.DamageRemaining -= usedDamage;
					}
				}
			}

			// A shield with no ship is treated like a miss.
			if (hitShip == null || hitShield?.Ship == null)
				return;
			if (!AllowFriendlyDamage && sourceShip != null
				&& !hitShip.CanBeDamagedBy(sourceShip, targetShip))
				return;
			if (hitShip.IsInvulnerable)
				return;

			using (hitShip.Sim.PushCurrentActionSourcePlayer(effectParams))
			{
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
		#endregion
	}
}
#pragma warning restore 1591
#pragma warning restore 169
#pragma warning restore 219
