/*
 * Decides whether an effect may act on a hit ship, part, arc shield or bullet. Each Validate
 * method first checks that the hit object exists, then the switch for that kind of target, then
 * category sets or invulnerability, and last the allegiance between the hit ship and the effect's
 * source and target ships. ValidateMediaEffect picks one of these checks from whichever hit object
 * its parameters carry. Allegiance is settled by chains of nullable switches, where null passes
 * the decision to the next switch and, at the end, to the hit ship's own CanBeDamagedBy. Every
 * field is optional when serialized and is part of the portable hash.
 */
using System;
using System.Collections.Generic;
using Garvetix.Bullets.Targeting;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Defenses;
using Garvetix.Simulation.MediaEffects;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Utilities;

namespace Garvetix.Simulation
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	[TrackMultipleReferences]
	class EffectFilter
	{
		public EffectFilter()
			: this(Defaults.All)
		{
		}

		/// <summary>
		/// The four kind switches start on for both presets. All also turns on
		/// IgnoreInvulnerability, Friendlies, Enemies and Junk, so every allegiance chain ends in
		/// true. For example, a self hit falls through TargetedSelf, Self and TargetedFriendlies,
		/// all null, to Friendlies = true. Enemy leaves every nullable switch null, so allegiance
		/// is left to CanBeDamagedBy, and invulnerable ships are rejected.
		/// </summary>
		public EffectFilter(Defaults defaults)
		{
			Ships = true;
			OperationalHealth = true;
			StructuralHealth = true;
			Shields = true;
			Bullets = true;

			switch (defaults)
			{
				case Defaults.All:
					IgnoreInvulnerability = true;
					Friendlies = true;
					Enemies = true;
					Junk = true;
					break;

				case Defaults.Enemy:
					break;
				
				default:
					// Any value outside the two presets throws instead of falling back to a
					// default.
					throw new ArgumentOutOfRangeException("defaults", defaults, null);
			}
		}

		[Serialize(Optional = true)]
		[PortableHash] public bool Ships;

		[Serialize(Optional = true)]
		[PortableHash] public bool OperationalHealth;

		[Serialize(Optional = true)]
		[PortableHash] public bool StructuralHealth;

		/// <summary>
		/// When not null, a part passes only if at least one of its TypeCategories is in the set,
		/// so an empty set rejects every part; null places no limit.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash] public HashSet<ID<PartCategory>> OnlyPartCategories;

		/// <summary>
		/// When not null, a part that shares any category with the set is rejected; an empty set
		/// rejects nothing.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash] public HashSet<ID<PartCategory>> ExcludePartCategories;

		[Serialize(Optional = true)]
		[PortableHash] public bool Shields;

		[Serialize(Optional = true)]
		[PortableHash] public bool Bullets;

		[Serialize(Optional = true)]
		[PortableHash] public HashSet<ID<BulletTargetableRules>> OnlyBulletCategories;

		[Serialize(Optional = true)]
		[PortableHash] public HashSet<ID<BulletTargetableRules>> ExcludeBulletCategories;

		[Serialize(Optional = true)]
		[PortableHash] public bool IgnoreInvulnerability;

		/// <summary>
		/// The nullable switches below are read only by ValidateAllegiance; null means "no opinion"
		/// and passes the decision on down the chain.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash] public bool? Self;

		[Serialize(Optional = true)]
		[PortableHash] public bool? TargetedSelf;

		[Serialize(Optional = true)]
		[PortableHash] public bool? Friendlies;

		[Serialize(Optional = true)]
		[PortableHash] public bool? TargetedFriendlies;

		[Serialize(Optional = true)]
		[PortableHash] public bool? Enemies;

		[Serialize(Optional = true)]
		[PortableHash] public bool? TargetedEnemies;

		[Serialize(Optional = true)]
		[PortableHash] public bool? Junk;

		[Serialize(Optional = true)]
		[PortableHash] public bool? TargetedJunk;

		public bool ValidateHitShipAndPart(Part hitPart, Ship sourceShip, Ship targetShip)
		{
			// A null part gives a null ship, which ValidateHitShip rejects, and && then skips
			// ValidateHitPart. The part's health type is passed on for CanBeDamagedBy.
			return
				ValidateHitShip(hitPart?.Ship, sourceShip, targetShip, hitPart?.Rules.HealthType) &&
				ValidateHitPart(hitPart);
		}

		public bool ValidateHitShip(Ship hitShip, Ship sourceShip, Ship targetShip, HealthType? healthType = null)
		{
			if (hitShip == null)
				return false;

			if (!Ships)
				return false;

			if (!IgnoreInvulnerability && hitShip.IsInvulnerable)
				return false;

			if (!ValidateAllegiance(hitShip, sourceShip, targetShip, healthType))
				return false;

			return true;
		}

		public bool ValidateHitPart(Part hitPart)
		{
			// Returns true at the first category of the part found in the set, so a part with no
			// categories never matches.
			bool _CategoriesMatch(HashSet<ID<PartCategory>> categories)
			{
				foreach (var c in hitPart.Rules.TypeCategories)
				{
					if (categories.Contains(c))
						return true;
				}
				return false;
			}

			if (hitPart == null)
				return false;

			switch (hitPart.Rules.HealthType)
			{
				case HealthType.Operational:
					if (!OperationalHealth)
						return false;
					break;
			
				case HealthType.Structural:
					if (!StructuralHealth)
						return false;
					break;
			
				default:
					// A health type other than Operational or Structural throws rather than
					// letting the part pass.
					throw new ArgumentOutOfRangeException();
			}

			if (OnlyPartCategories != null && !_CategoriesMatch(OnlyPartCategories))
				return false;
			
			if (ExcludePartCategories != null && _CategoriesMatch(ExcludePartCategories))
				return false;

			return true;
		}

		public bool ValidateHitShield(ArcShield hitShield, Ship sourceShip, Ship targetShip)
		{
			if (hitShield?.Ship == null)
				return false;

			if (!Shields)
				return false;

			if (!IgnoreInvulnerability && hitShield.Ship.IsInvulnerable)
				return false;

			// Shield hits give no health type to the allegiance check.
			if (!ValidateAllegiance(hitShield.Ship, sourceShip, targetShip))
				return false;

			return true;
		}

		public bool ValidateHitBullet(BulletTargetable hitBullet, Ship sourceShip)
		{
			if (hitBullet?.Sim == null)
				return false;

			if (!Bullets)
				return false;

			if (OnlyBulletCategories != null && !hitBullet.MatchesCategories(OnlyBulletCategories))
				return false;

			if (ExcludeBulletCategories != null && hitBullet.MatchesCategories(ExcludeBulletCategories))
				return false;

			// Allegiance counts only when the bullet's source ship still exists in the bullet's
			// sim; otherwise the bullet passes. The effect's source ship takes the hit-ship role
			// here, and the bullet's own source and target ships take the source and target roles.
			if (hitBullet.Bullet.SourceShip?.ExistsInSim(hitBullet.Sim) == true)
			{
				if (!ValidateAllegiance(sourceShip, hitBullet.Bullet.SourceShip, hitBullet.Bullet.TargetShip))
					return false;
			}

			return true;
		}

		public bool ValidateMediaEffect(MediaEffectParams effectParams)
		{
			// Only the first hit object that is set is checked, in the order shield, part, bullet.
			if (effectParams.HitShield != null)
				return ValidateHitShield(effectParams.HitShield, effectParams.SourceShip, effectParams.TargetShip);

			if (effectParams.HitPart != null)
			{
				// A hit ship given in the parameters wins over the part's own ship.
				var hitShip = effectParams.HitShip ?? effectParams.HitPart.Ship;
				return
					ValidateHitShip(hitShip, effectParams.SourceShip, effectParams.TargetShip, effectParams.HitPart.Rules.HealthType) &&
					ValidateHitPart(effectParams.HitPart);
			}

			if (effectParams.HitBullet != null)
				return ValidateHitBullet(effectParams.HitBullet, effectParams.SourceShip);

			return true; // No filter
		}

		/// <summary>
		/// Sorts the hit ship as self, junk, enemy or friendly, in that order, then reads the
		/// targeted switch first when the hit ship is also the target. Example: when source, target
		/// and hit ship are the same ship, and TargetedSelf is null, Self = false and Friendlies =
		/// true, the result is false, because Self is read before Friendlies.
		/// </summary>
		private bool ValidateAllegiance(Ship hitShip, Ship sourceShip, Ship targetShip, HealthType? healthType = null)
		{
			if (hitShip == sourceShip)
			{
				if (hitShip == targetShip)
				{
					return (TargetedSelf ?? Self ?? (TargetedFriendlies ?? Friendlies ?? hitShip.CanBeDamagedBy(sourceShip, targetShip, healthType)));
				}
				else
				{
					return (Self ?? Friendlies ?? hitShip.CanBeDamagedBy(sourceShip, targetShip, healthType));
				}
			}
			else if (hitShip.IsJunk)
			{
				if (hitShip == targetShip)
					return (TargetedJunk ?? Junk ?? hitShip.CanBeDamagedBy(sourceShip, targetShip, healthType));
				else
					return (Junk ?? hitShip.CanBeDamagedBy(sourceShip, targetShip, healthType));
			}
			else if (hitShip.IsEnemiesWith(sourceShip))
			{
				if (hitShip == targetShip)
					return (TargetedEnemies ?? Enemies ?? hitShip.CanBeDamagedBy(sourceShip, targetShip, healthType));
				else
					return (Enemies ?? hitShip.CanBeDamagedBy(sourceShip, targetShip, healthType));
			}
			else
			{
				if (hitShip == targetShip)
					return (TargetedFriendlies ?? Friendlies ?? hitShip.CanBeDamagedBy(sourceShip, targetShip, healthType));
				else
					return (Friendlies ?? hitShip.CanBeDamagedBy(sourceShip, targetShip, healthType));
			}
		}

		/// <summary>
		/// Presets for the constructor: All accepts every target, and Enemy leaves allegiance to
		/// the ships' own damage rules.
		/// </summary>
		public enum Defaults
		{
			All,

			Enemy
		}
	}
}
