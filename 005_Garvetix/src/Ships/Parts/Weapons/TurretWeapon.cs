/*
 * Drives a ship-mounted turret that rotates within a limited or full arc, picks its own targets
 * and decides when to fire. AdjustAimAsyncStep runs target searches at a rate set by the rules and
 * computes the next rotation into a staged field, and AdjustAimSyncStep then commits it, so the
 * two are meant to run in that order each step. AcquireTarget gives priority to the confirmed
 * explicit target, then walks the rules' auto-target entries in order. IsTargetValid is the common
 * filter for every candidate, checking arcs, ranges, team, sight and line of sight. The rotation
 * offset, search accumulator and hold timer are shared between searching, aiming, firing and the
 * integrity hash.
 */
using System;
using System.Runtime.CompilerServices;
using Garvetix.Bullets.Targeting;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation;
using Halfling;
using Halfling.Graphics;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling.Geometry.Containers;
using Halfling.Physics2D.Dynamics;
using Halfling.Pooling;

namespace Garvetix.Ships.Parts.Weapons
{
	internal partial class TurretWeapon : Weapon, IPartComponentDistance
	{
		/// <summary>
		/// Next base-relative rotation, computed in AdjustAimAsyncStep and only applied to
		/// _baseRelativeRot by AdjustAimSyncStep.
		/// </summary>
		private Direction _newBaseRelativeRot;
		/// <summary>
		/// Fractional count of pending target searches; it grows by searches-per-second times dt
		/// and a search runs each time it reaches 1.
		/// </summary>
		[Serialize(Optional = true)]
		private float _accumulatedAcquisitions;
		/// <summary>
		/// Remaining time during which the turret keeps its current rotation after losing a target;
		/// it counts down by dt every async step and may go negative.
		/// </summary>
		[Serialize(Optional = true)]
		private float _holdingTarget;
		/// <summary>
		/// Mount direction of the turret in ship space, taken from the base rotation; every arc and
		/// absolute rotation is built on it.
		/// </summary>
		private Direction _baseRot;
		private readonly Func<Fixture, Vector2, bool> _isFixtureBlocking;
		/// <summary>
		/// Index into Rules.AutoTargets of the entry that found Target, bitwise-complemented when
		/// found under direct control: entry 2 found under direct control is stored as ~2 = -3, and
		/// _GetRealAutoFireIndex turns -3 back into 2. Null means the target came from elsewhere or
		/// there is none.
		/// </summary>
		private int? _autoTargetIndex;

		/// <summary>
		/// Turret rotation relative to _baseRot; changing it raises ValueChanged, which invalidates
		/// the cached rotation.
		/// </summary>
		[Serialize(Alias = "BaseRelativeRotation", ReadContentOnly = true, Optional = true)]
		private readonly Wrapper<Direction> _baseRelativeRot = new Wrapper<Direction>();

		/// <summary>
		/// Normal uses the firing arc; Targeting falls back from the targeting arc to the valid arc
		/// to the firing arc; Valid falls back from the valid arc to the firing arc. Ranges fall
		/// back the same way.
		/// </summary>
		private enum ArcType
		{
			Normal, Targeting, Valid
		}

		public TurretWeaponRules Rules { get; }
		public ITarget Target { get; private set; }
		float IPartComponentDistance.Distance
		{
			get
			{
				// Reports 0 when there is no target or the target has left the simulation, instead
				// of measuring to a stale position.
				if (Target == null || !Target.ExistsInSim(Sim))
					return 0;
				return WorldPhysicsLocation.DistanceTo(Target.WorldCenter);
			}
		}

		public TurretWeapon(TurretWeaponRules rules) : base(rules)
		{
			Rules = rules;
			_baseRelativeRot.Value = Direction.Zero;
			// Any change to the relative rotation, including one from deserialization or
			// InstantAimAtTarget, invalidates the cached rotation through this handler.
			_baseRelativeRot.ValueChanged += (a, b) => InvalidateRotation();
			_isFixtureBlocking = this.IsFixtureBlocking; // cached for garbage + delegate-implicit-conversion reasons
		}

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);

			_baseRelativeRot.Value.GetIntegrityHash(iHash);

			// A part target is hashed by its ship's ID, its grid location and its world center;
			// any other target, or none, contributes a single 0.
			if (Target is Part part && part.Ship != null)
			{
				part.Ship.UniqueID.GetIntegrityHash(iHash);
				part.Location.GetIntegrityHash(iHash);
				Target.WorldCenter.GetIntegrityHash(iHash);
			}
			else
			{
				0.GetIntegrityHash(iHash);
			}

			// The 1/0 markers keep the hash layout different for present and absent explicit
			// targets.
			if (ExplicitTargets.CurConfirmedTarget != null)
			{
				1.GetIntegrityHash(iHash);
				ExplicitTargets.CurConfirmedTarget.GetIntegrityHash(this, iHash);
			}
			else
			{
				0.GetIntegrityHash(iHash);
			}
		}

		/// <summary>
		/// A point is covered when it lies inside the valid sector at rules-based range and, if
		/// line of sight is checked, the first Cat1 fixture along the ray is not on this ship. A
		/// ray that hits nothing counts as covered because the null cast differs from Ship.
		/// </summary>
		public override bool IsInCoverage(Vector2 localPoint, bool checkLOS, float? radiusForIdealRange)
		{
			if (!GetLocalSector(ArcType.Valid, radiusForIdealRange, true).Contains(localPoint))
			{
				return false;
			}
			else if (checkLOS && !Rules.AllowFireWithBlockedLOS)
			{
				// NOTE: this LOS check parallels the one in IsPathToTargetBlocked sans self-collision
				// if LOS checks are ever made more complicated, sync this check with that one
				Vector2 worldTarget = Ship.Physics.TransformPointToWorld(localPoint);
				Segment toWorldSegment = new Segment(Ship.Physics.TransformPointToWorld(Location), worldTarget);
				Fixture fixture = Sim.PhysicsWorld.RayCastFirst(toWorldSegment.Point1, toWorldSegment.Point2, out worldTarget, Category.Cat1, _raycastForTarget);
				return (Ship)fixture?.Body.UserData != Ship;
			}
			return true;
		}

		public override bool IsInCoverage(Circle localCircle, bool checkLOS, float? radiusForIdealRange)
		{
			if (!GetLocalSector(ArcType.Valid, radiusForIdealRange, true).IntersectsWith(localCircle))
			{
				return false;
			}
			else if (checkLOS && !Rules.AllowFireWithBlockedLOS)
			{
				Vector2 worldTarget = Ship.Physics.TransformPointToWorld(localCircle.Center);
				Segment toWorldSegment = new Segment(Ship.Physics.TransformPointToWorld(Location), worldTarget);
				Fixture fixture = Sim.PhysicsWorld.RayCastFirst(toWorldSegment.Point1, toWorldSegment.Point2, out worldTarget, Category.Cat1, _raycastForTarget);
				return (Ship)fixture?.Body.UserData != Ship;
			}
			return true;
		}

		public override void AdjustAimAsyncStep(Time dt, ulong randSeed)
		{
			// Example: at 2 searches per second and dt of 0.1, each step adds 0.2, so a search
			// runs every fifth step and 1 is then subtracted, keeping the remainder.
			float acquisitionsPerSec = Rules.TargetSearchesPerSecond.GetValue(Part);
			_accumulatedAcquisitions += (float)dt * acquisitionsPerSec;
			if (_accumulatedAcquisitions >= 1f)
			{
				// Only a loss of a target starts the hold timer; a search that finds a target
				// clears it.
				bool hadTarget = Target != null;
				AcquireTarget(randSeed);
				_accumulatedAcquisitions -= 1;
				if (Target != null)
				{
					_holdingTarget = 0;
				}
				else if (hadTarget)
				{
					_holdingTarget = (float)Rules.HoldTargetAfterCancel;
				}
			}
			else if (Target != null && !Target.ExistsInSim(Sim))
			{
				// purge the target early to hopefully save some calculations this frame
				Target = null;
				// Dropping a target that left the simulation between searches also starts the hold
				// timer.
				_holdingTarget = (float)Rules.HoldTargetAfterCancel;
			}

			// rotate turret
			if (IsUnderDirectControl || (_accumulatedAcquisitions >= 0 && _holdingTarget <= 0))
			{
				// The desired rotation is turned relative to the mount and clamped to the base
				// arc, which is centered on zero, before stepping toward it by at most RotateSpeed
				// times dt.
				Arc baseArc = GetBaseArc(ArcType.Normal);
				Direction desiredRot = (GetDesiredRotation() - (float)_baseRot).Clamp(baseArc);
				Direction curBaseRelativeRot = _baseRelativeRot.Value;
				// For a limited arc the angle moves as a plain number between clamped values, so
				// the turret sweeps through the arc instead of across the gap behind it; only a
				// full circle uses Direction.RotateToward.
				if (baseArc.Width < Angle.ThreeSixty)
				{
					_newBaseRelativeRot = (Direction)Mathx.MoveToward((float)curBaseRelativeRot, (float)desiredRot, (float)Rules.RotateSpeed.GetValue(Part) * (float)dt);
				}
				else
				{
					_newBaseRelativeRot = curBaseRelativeRot.RotateToward(desiredRot, (float)Rules.RotateSpeed.GetValue(Part) * (float)dt);
				}
			}
			else
			{
				// Outside direct control, a negative accumulator or a running hold timer freezes
				// the turret at its current rotation.
				_newBaseRelativeRot = _baseRelativeRot.Value;
			}

			_holdingTarget = (float)((Time)_holdingTarget - dt);
		}

		/// <summary>
		/// Commits the rotation staged by AdjustAimAsyncStep; until then GetRotation still reports
		/// the previous rotation.
		/// </summary>
		public override void AdjustAimSyncStep()
		{
			_baseRelativeRot.Value = _newBaseRelativeRot;
		}

		/// <summary>
		/// Snaps straight to the clamped desired rotation, skipping the turn rate and the staging
		/// field.
		/// </summary>
		public override void InstantAimAtTarget()
		{
			Arc baseArc = GetBaseArc(ArcType.Normal);
			_baseRelativeRot.Value = (GetDesiredRotation() - (float)_baseRot).Clamp(baseArc);
		}

		/// <summary>
		/// With no target, an auto-firing turret reports nothing to fire at rather than falling
		/// back to the base class choice.
		/// </summary>
		public override ITarget GetFireTarget(bool checkRange, bool checkProhibited)
		{
			if (Target != null)
			{
				return Target;
			}
			else if (IsAutoFiring())
			{
				return null;
			}
			else
			{
				return base.GetFireTarget(checkRange, checkProhibited);
			}
		}

		public override void ReadFrom(GenericSerialReader reader)
		{
			base.ReadFrom(reader);
			// Loaded fields can change the rotation, so the cached rotation is invalidated after
			// reading.
			InvalidateRotation();
		}

		/// <summary>
		/// Gives the center-to-center distance between the two ships only when this turret is
		/// currently targeting something on targetShip.
		/// </summary>
		bool IPartComponentDistance.TryGetShipToShipDistance(Ship targetShip, out float distance)
		{
			if (Target != null && Target.Ship == targetShip)
			{
				Vector2 thisShipCenter = Ship.Physics.WorldCenter, targetShipCenter = targetShip.Physics.WorldCenter;
				distance = thisShipCenter.DistanceTo(ref targetShipCenter);
				return true;
			}
			else
			{
				distance = 0;
				return false;
			}
		}

		protected sealed override void OnAddedToPart4(Part part)
		{
			// base.GetRotation is the mount direction, because this class overrides GetRotation to
			// add the turret's own offset.
			_baseRot = base.GetRotation();
		}

		protected sealed override void OnPartAttached()
		{
			// Starting the accumulator at a random value from the ship's generator spreads out the
			// search steps of different turrets; a negative value is left untouched.
			if (_accumulatedAcquisitions >= 0)
			{
				_accumulatedAcquisitions = Ship.Rand.Single();
			}
		}

		private void AcquireTarget(ulong randSeed)
		{
			int _GetRealAutoFireIndex()
			{
				return _autoTargetIndex.Value >= 0 ? _autoTargetIndex.Value : ~_autoTargetIndex.Value;
			}

			// The ship from the current confirmed attack command, if any, limits and guides the
			// search below.
			Ship explicitShipTarget = (Ship.Commands.CurConfirmedCommand as IAttackCommand)?.Target;
			// When the commanded ship has left the simulation it is dropped, and the explicit
			// target check is skipped for this search.
			if (explicitShipTarget != null && !explicitShipTarget.ExistsInSim(Sim))
			{
				explicitShipTarget = null; // may be unloaded
			}
			else if (IsTargetValid(ExplicitTargets.CurConfirmedTarget?.Target, explicitShipTarget))
			{
				// A valid confirmed explicit target always wins and ends the search, clearing any
				// auto-target index.
				Target = ExplicitTargets.CurConfirmedTarget.Target;
				_autoTargetIndex = null;
				return;
			}

			if (_autoTargetIndex != null)
			{
				// A target found under direct control is dropped once direct control ends; a
				// target whose auto-target entry has its toggle switched off is dropped too.
				if (_autoTargetIndex.Value < 0 && !IsUnderDirectControl)
				{
					Target = null;
					_autoTargetIndex = null;
				}
				else
				{
					WeaponAutoTargetRules autoTargetRules = Rules.AutoTargets[_GetRealAutoFireIndex()];
					if (autoTargetRules.Toggle != null)
					{
						IPartComponentToggle toggle = Part.GetComponent<IPartComponentToggle>(autoTargetRules.Toggle.Value);
						if (!toggle.IsToggleOn)
						{
							Target = null;
							_autoTargetIndex = null;
						}
					}
				}
			}
			else
			{
				// With no auto-target index the previous target was not found by auto-targeting,
				// so it is not kept unless it comes back as an explicit target.
				Target = null;
			}

			bool skipNonExplicitShipTargets = false;
			int maxAutoFireIndex = int.MaxValue;

			// A still valid target is kept unless it is off the commanded ship, in which case only
			// that ship is searched, or unless its entry is overridable, in which case only
			// earlier entries are searched.
			if (IsTargetValid(Target, explicitShipTarget))
			{
				bool goOn = false;
				if (explicitShipTarget != null && !(Target is Part shipTargetCheck && shipTargetCheck.Ship == explicitShipTarget))
				{
					skipNonExplicitShipTargets = true;
					goOn = true;
				}
				else if (_autoTargetIndex != null && Rules.AutoTargets[_GetRealAutoFireIndex()].Overridable)
				{
					goOn = true;
					// Example: a target from entry 3 marked overridable can be replaced only by
					// entries 0 to 2.
					maxAutoFireIndex = _GetRealAutoFireIndex(); // can only find new targets before this point
				}

				if (!goOn)
				{
					return;
				}
			}
			else
			{
				Target = null;
				_autoTargetIndex = null;
			}

			IntVector2 curLoc = Part.Location;
			// Mixing the part's grid location into the seed gives each turret on the ship its own
			// random sequence: location (3, 5) XORs 3 into the low 32 bits and 5 into the high 32
			// bits.
			randSeed ^= (uint)curLoc.X | ((ulong)curLoc.Y << 32);
			using (TempFastRand rand = TempFastRand.Alloc(randSeed))
			{
				// One world-space targeting sector at current range is built per search and shared
				// by all entries.
				Sector worldSector = GetWorldSector(ArcType.Targeting, null, false);

				// Entries are tried in order and the first one that finds a target wins, so a
				// lower index means a higher priority.
				for (int i = 0; i < Rules.AutoTargets.Length && i < maxAutoFireIndex; i++)
				{
					WeaponAutoTargetRules autoTargetRules = Rules.AutoTargets[i];

					// skip if turned off
					if (autoTargetRules.Toggle != null)
					{
						IPartComponentToggle toggle = Part.GetComponent<IPartComponentToggle>(autoTargetRules.Toggle.Value);
						if (!toggle.IsToggleOn)
						{
							continue;
						}
					}

					// skip if fire only in non-DC mode
					bool directControl = IsUnderDirectControl;
					// Entries not enabled for direct control are skipped while the ship is under
					// direct control.
					if (!autoTargetRules.EnableInDirectControlMode && directControl)
					{
						continue;
					}

					bool foundTarget;
					ITarget target;
					switch (autoTargetRules.TargetType)
					{
						case WeaponTargetType.ShipParts:
							foundTarget = TryAcquireShipTarget(rand, worldSector, explicitShipTarget, skipNonExplicitShipTargets, out target, false);
							break;
						case WeaponTargetType.ShipCenters:
							foundTarget = TryAcquireShipTarget(rand, worldSector, explicitShipTarget, skipNonExplicitShipTargets, out target, true);
							break;
						case WeaponTargetType.Bullets:
							foundTarget = TryAcquireBulletTarget(rand, autoTargetRules, worldSector, out target);
							break;
						default:
							throw new ArgumentOutOfRangeException();
					}

					// point at first found target
					if (foundTarget)
					{
						Target = target;
						// The index is complemented under direct control so later searches and
						// WantsToFire can tell such targets apart.
						_autoTargetIndex = directControl ? ~i : i;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Tries the commanded ship first, then other enemy ships in the sector unless
		/// skipNonExplicitShipTargets; targetShipCenter selects whole ships instead of their parts.
		/// </summary>
		private bool TryAcquireShipTarget(Rand rand, Sector worldSector, Ship explicitShipTarget, bool skipNonExplicitShipTargets, out ITarget target, bool targetShipCenter)
		{
			// only consider explicit target if it's in range
			if (explicitShipTarget != null)
			{
				if (targetShipCenter)
				{
					if (IsTargetValid(explicitShipTarget, explicitShipTarget))
					{
						target = explicitShipTarget;
						return true;
					}
				}
				else
				{
					if (TryAcquireShipPartTarget(rand, worldSector, explicitShipTarget, explicitShipTarget, out target))
					{
						return true;
					}
				}
			}
			target = null;

			// Candidates exclude the commanded ship, already tried, and any ship this one cannot
			// attack or is not enemies with.
			if (!skipNonExplicitShipTargets)
			{
				using TempFloatRouletteWheel<Ship> possibleShips = TempFloatRouletteWheel<Ship>.Alloc();

				using (TempList<Ship> possi = TempList<Ship>.Alloc())
				{
					Sim.Ships.FindIntersectingWith(worldSector, true, possi, false, null);

					foreach (Ship ship in possi)
					{
						if (ship != explicitShipTarget && ship.CanBeAttackedBy(Ship, false) && ship.IsEnemiesWith(Ship))
						{
							// Weighting by bounding radius makes larger ships more likely to be
							// picked.
							possibleShips.Add(ship, ship.Parts.BoundingRadius);
						}
					}

					if (possibleShips.Count > 0)
					{
						// Up to TargetChecksPerSearch random picks are made, and the loop stops
						// once a target is set.
						for (int tries = Rules.TargetChecksPerSearch.GetValue(Part); tries > 0 && target == null; tries--)
						{
							Ship ship = possibleShips.PickRandom(rand).Object;
							if (targetShipCenter)
							{
								if (IsTargetValid(ship, explicitShipTarget))
								{
									target = ship;
									return true;
								}
							}
							else
							{
								// Part targeting runs its own TargetChecksPerSearch picks inside
								// each ship pick.
								TryAcquireShipPartTarget(rand, worldSector, explicitShipTarget, ship, out target);
							}
						}
					}
				}
			}

			return target != null;
		}

		/// <summary>
		/// Picks a part of <paramref name="ship"/> within <paramref name="worldSector"/> to shoot
		/// at: up to the rules' checks per search, a random one of those parts is tried and the
		/// first valid one taken.
		/// </summary>
		private bool TryAcquireShipPartTarget(Rand rand, Sector worldSector, Ship explicitShipTarget, Ship ship, out ITarget target)
		{
			target = null;
			using (TempList<Part> parts = TempList<Part>.Alloc())
			{
				// Only parts whose centers lie in the sector are candidates.
				foreach (Part part in ship.Parts)
				{
					if (worldSector.Contains(((ITarget)part).WorldCenter))
						parts.Add(part);
				}

				for (int tries = Rules.TargetChecksPerSearch.GetValue(Part); tries > 0 && parts.Count > 0; tries--)
				{
					// Removing each picked part means no part is checked twice in one search.
					Part part = rand.RemoveElement(parts);
					if (IsTargetValid(part, explicitShipTarget))
					{
						target = part;
						break;
					}
				}
			}
			return target != null;
		}

		/// <summary>
		/// Where the turret aims to hit <paramref name="target"/> (see
		/// <see cref="IEmitter.TryGetAimLocation"/>), in ship space; false when its emitter finds no
		/// aim point.
		/// </summary>
		private bool TryGetLocalAimLoc(ITarget target, out Vector2 localAimLoc)
		{
			if (GetTargetingEmitter() is { } emitter && emitter.TryGetAimLocation(target, true, out Vector2 aimLoc))
			{
				localAimLoc = Ship.Physics.TransformPointFromWorld(aimLoc);
				return true;
			}
			localAimLoc = default;
			return false;
		}

		/// <summary>
		/// Draws the coverage sector (centered on the turret's mount direction) as if the ship's
		/// center stood at <paramref name="shipLoc"/> turned <paramref name="shipRot"/>.
		/// </summary>
		public override void DrawCoverageArea(Vector2 shipLoc, Direction shipRot, Color colorFactor)
		{
			if (Rules.CoverageSectorArc == null)
				return;
			// The turret's offset from the ship's local center is rotated by shipRot and added to
			// shipLoc, giving the drawn position for a ship placed anywhere.
			Vector2 worldLoc = shipLoc + (Location - Ship.Parts.LocalCenter).RotateAroundOrigin(shipRot);
			Direction worldRot = shipRot + (float)_baseRot;
			using (App.Graphics.PushTransformMultiply(Matrix.Translation(worldLoc) * Matrix.RotationZ(worldRot.ToRadians())))
			{
				Rules.CoverageSectorArc.Draw(App.Graphics, Vector2.Zero, colorFactor);
			}
		}

		private bool TryAcquireBulletTarget(Rand rand, WeaponAutoTargetRules autoTargetRules, Sector worldSector, out ITarget target)
		{
			target = null;

			using (TempList<Geo<BulletTargetable, Vector2>> possi = TempList<Geo<BulletTargetable, Vector2>>.Alloc())
			{
				// Bullets are dropped when they should not be targeted by this ship or, when the
				// entry lists categories, do not match them.
				Sim.Bullets.TargetableBullets.FindWithin(worldSector, possi, uint.MaxValue);
				possi.RemoveAll(geo => !geo.Object.Bullet.ShouldBeTargetedBy(Ship) ||
					(autoTargetRules.BulletTargetCategories != null && !geo.Object.MatchesCategories(autoTargetRules.BulletTargetCategories)));

				// Each try removes a random bullet, so none is checked twice and the search ends
				// early when the list runs out.
				for (int tries = Rules.TargetChecksPerSearch.GetValue(Part); tries > 0 && possi.Count > 0; tries--)
				{
					ITarget i_target = rand.RemoveElement(possi).Object.Bullet;
					if (IsTargetValid(i_target, null))
					{
						target = i_target;
						break;
					}
				}

				return target != null;
			}
		}

		protected override bool WantsToFire()
		{
			// The base class decides first; the checks below only add further reasons to fire.
			if (base.WantsToFire())
			{
				return true;
			}
			else if (IsUnderDirectControl)
			{
				WeaponDirectControlInput input = Ship.Weapons.DirectControlInput.Value;
				bool inTargetAssist = input.AimAssistTarget != null && input.AimAssistTarget.ExistsInSim(Sim);
				// Under direct control the turret fires only while its binding is pressed and the
				// aim point, which is the aim-assist target's center when one exists, is inside
				// the valid arc with a clear path.
				if (IsDirectControlBindingPressed())
				{
					if (IsTargetInArc(inTargetAssist ? Ship.Physics.TransformPointFromWorld(input.AimAssistTarget.WorldCenter) : input.AimAtShipLoc, ArcType.Valid))
						return !IsPathToTargetBlocked(inTargetAssist ? input.AimAssistTarget.WorldCenter : Ship.Physics.TransformPointToWorld(input.AimAtShipLoc));
				}
				return false;
			}
			if (Target == null || !Target.ExistsInSim(Sim))
				return false;
			// Targets found under direct control have a negative index and are not fired at here;
			// a null index compares false and does not block.
			if (_autoTargetIndex < 0)
				return false;

			// Fires only when the emitter gives an aim point and the turret's current rotation is
			// within the fire threshold of it.
			return TryGetLocalAimLoc(Target, out Vector2 localTargetLoc) && IsAimingAtTarget(localTargetLoc);
		}

		/// <summary>
		/// Priority order: direct-control aim assist, direct-control aim location, current target,
		/// explicit target, auto-rotate sweep, the mount direction if ReturnToCenter, and otherwise
		/// the current rotation, which keeps the turret still.
		/// </summary>
		private Direction GetDesiredRotation()
		{
			if (IsUnderDirectControl)
			{
				ITarget aimAssistTarget = Ship.Weapons.DirectControlInput.Value.AimAssistTarget;
				if (aimAssistTarget != null && aimAssistTarget.ExistsInSim(Sim) && TryGetLocalAimLoc(aimAssistTarget, out Vector2 aimAssistAimLoc))
				{
					return Location.DirectionTo(aimAssistAimLoc);
				}
				return Location.DirectionTo(Ship.Weapons.DirectControlInput.Value.AimAtShipLoc);
			}
			else if (Target != null && Target.ExistsInSim(Sim) && TryGetLocalAimLoc(Target, out Vector2 localTargetLoc))
			{
				return Location.DirectionTo(localTargetLoc);
			}

			// allow rotating towards explicit targets too even while unable to fire
			ITarget explicitTarget = ExplicitTargets.CurConfirmedTarget?.Target;
			if (explicitTarget != null && explicitTarget.ExistsInSim(Sim) && TryGetLocalAimLoc(explicitTarget, out Vector2 explicitLocalTargetLoc))
			{
				return Location.DirectionTo(explicitLocalTargetLoc);
			}

			if (Ship.Weapons.AutoRotate)
			{
				Angle width = Rules.FiringArc.GetValue(Part);
				if (width > Angle.Zero)
				{
					float speed = (float)Rules.RotateSpeed.GetValue(Part);
					Arc localArc = GetLocalArc(ArcType.Normal);
					// The sweep ping-pongs across the firing arc: with width 90 and speed 45, the
					// factor is time times 0.5, so each edge-to-edge pass takes 2 units of logical
					// time.
					return localArc.NearEdge + (float)localArc.Width * Mathx.PingPong((float)Sim.LogicalTime / (float)width * speed, 0, 1);
				}
			}
			if (Rules.ReturnToCenter)
			{
				return _baseRot;
			}
			return Rotation;
		}

		/// <summary>
		/// Arc in ship space, centered on the mount direction: a 90 firing arc with _baseRot 30
		/// runs from -15 to 75.
		/// </summary>
		private Arc GetLocalArc(ArcType arcType)
		{
			Angle arcAngle;
			switch (arcType)
			{
				case ArcType.Normal:
					arcAngle = Rules.FiringArc.GetValue(Part);
					break;
				case ArcType.Targeting:
					arcAngle = (Rules.TargetingArc ?? Rules.ValidArc ?? Rules.FiringArc).GetValue(Part);
					break;
				case ArcType.Valid:
					arcAngle = (Rules.ValidArc ?? Rules.FiringArc).GetValue(Part);
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(arcType), arcType, null);
			}
			return new Arc(_baseRot - (float)arcAngle / 2f, arcAngle);
		}

		/// <summary>
		/// Same widths as GetLocalArc but centered on zero, in the turret's base-relative space
		/// used to clamp _baseRelativeRot: a 90 arc runs from -45 to 45.
		/// </summary>
		private Arc GetBaseArc(ArcType arcType)
		{
			Angle arcAngle;
			switch (arcType)
			{
				case ArcType.Normal:
					arcAngle = Rules.FiringArc.GetValue(Part);
					break;
				case ArcType.Targeting:
					arcAngle = (Rules.TargetingArc ?? Rules.ValidArc ?? Rules.FiringArc).GetValue(Part);
					break;
				case ArcType.Valid:
					arcAngle = (Rules.ValidArc ?? Rules.FiringArc).GetValue(Part);
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(arcType), arcType, null);
			}
			return new Arc((Direction)(-(float)arcAngle / 2f), arcAngle);
		}

		/// <summary>
		/// Builds a sector at the turret location from the arc and a range; useRulesRange picks the
		/// emitter's standard ranges over its current ones, and radiusForIdealRange asks for the
		/// ideal range against a target of that radius.
		/// </summary>
		private Sector GetLocalSector(ArcType arcType, float? radiusForIdealRange, bool useRulesRange)
		{
			Vector2 curXform = Location;
			float range;
			switch (arcType)
			{
				case ArcType.Targeting:
					if (Rules.TargetingRange != null)
						range = Rules.TargetingRange.Value.GetValue(Part);
					else if (Rules.ValidRange != null)
						range = Rules.ValidRange.Value.GetValue(Part);
					else
						goto default;
					break;
				case ArcType.Valid:
					if (Rules.ValidRange != null)
						range = Rules.ValidRange.Value.GetValue(Part);
					else
						goto default;
					break;
				default:
					if (useRulesRange)
					{
						if (radiusForIdealRange != null)
							range = GetTargetingEmitter().GetStandardIdealRange(radiusForIdealRange.Value);
						else
							range = GetTargetingEmitter().GetStandardRange();
					}
					else
					{
						if (radiusForIdealRange != null)
							range = GetTargetingEmitter().GetCurrentIdealRange(radiusForIdealRange.Value);
						else
							range = GetTargetingEmitter().GetCurrentRange();
					}

					// The default targeting range factor applies only when no explicit targeting
					// or valid range is set.
					if (arcType == ArcType.Targeting)
					{
						range *= Ship.Rules.DefaultTargetingRangeFactor;
					}
					break;
			}

			Circle circle = new Circle(ref curXform, range);
			Arc arc = GetLocalArc(arcType);
			return new Sector(ref circle, ref arc);
		}

		private Sector GetWorldSector(ArcType arcType, float? radiusForIdealRange, bool useRulesRange)
		{
			return Ship.Physics.TransformShapeToWorld(GetLocalSector(arcType, radiusForIdealRange, useRulesRange));
		}

		private bool IsTargetValid(ITarget target, Ship explicitShipTarget)
		{
			// Cheap checks go first: existence, same simulation, attackability and prohibition by
			// the rules.
			if (target == null || !target.ExistsInSim(Sim) || target.Sim != Sim ||
				!target.CanBeAttackedBy(Ship, true) || Rules.IsTargetProhibited(Ship, target))
				return false;

			// Non-enemy ships are rejected unless the target is the confirmed explicit target or
			// is on the commanded ship.
			if (target != ExplicitTargets.CurConfirmedTarget?.Target && // if it is an explicit target, let the commander capture it until it loses range
				target.Ship is Ship targetShip && targetShip != explicitShipTarget && !targetShip.IsEnemiesWith(Ship))
				return false;

			// Ship-relative targets skip every geometry, sight and line-of-sight check.
			if (target is ShipRelativeTarget)
				return true;

			Vector2 worldTargetLoc = target.WorldCenter;
			Vector2 localTargetLoc = Ship.Physics.TransformPointFromWorld(worldTargetLoc);
			// The target's center must be inside the targeting range and arc, and the emitter's
			// aim point must then be inside the valid range and arc.
			if (!IsTargetInRange(localTargetLoc, ArcType.Targeting) ||
				!IsTargetInArc(localTargetLoc, ArcType.Targeting))
				return false;

			if (!GetTargetingEmitter().TryGetAimLocation(target, false, out Vector2 aimLoc))
				return false;

			Vector2 localAimLoc = Ship.Physics.TransformPointFromWorld(aimLoc);
			// The target's center must also be inside the team's sight circles unless the rules
			// allow fire in fog of war.
			if (IsTargetInRange(localAimLoc, ArcType.Valid) && IsTargetInArc(localAimLoc, ArcType.Valid) &&
				(Rules.AllowFireInFogOfWar || Sim.Ships.TeamSightCirclesContains(Ship.Metadata.Team, worldTargetLoc)) &&
				!IsPathToTargetBlocked(aimLoc))
				return true;

			return false;
		}

		private bool IsTargetInRange(Vector2 localLoc, ArcType arcType)
		{
			float arcRange;
			switch (arcType)
			{
				case ArcType.Targeting:
					if (Rules.TargetingRange != null)
						arcRange = Rules.TargetingRange.Value.GetValue(Part);
					else if (Rules.ValidRange != null)
						arcRange = Rules.ValidRange.Value.GetValue(Part);
					else
						goto default;
					break;
				case ArcType.Valid:
					if (Rules.ValidRange != null)
						arcRange = Rules.ValidRange.Value.GetValue(Part);
					else
						goto default;
					break;
				default:
					if (arcType == ArcType.Targeting)
						arcRange = GetTargetingEmitter().GetCurrentRange() * Ship.Rules.DefaultTargetingRangeFactor;
					else
						arcRange = GetTargetingEmitter().GetCurrentRange();
					break;
			}

			Vector2 worldTurretLoc = Location;
			// Compares squared distances, so no square root is needed.
			return localLoc.DistanceSquaredTo(worldTurretLoc) <= arcRange.Squared();
		}

		private bool IsTargetInArc(Vector2 localLoc, ArcType arcType)
		{
			Vector2 loc = Location;
			Direction dir = loc.DirectionTo(localLoc);
			return GetLocalArc(arcType).Contains(dir);
		}

		/// <summary>
		/// Casts a thick ray of TargetPathThickness from the turret to the point; any fixture that
		/// IsFixtureBlocking accepts blocks the path.
		/// </summary>
		private bool IsPathToTargetBlocked(Vector2 worldTargetLoc)
		{
			if (Rules.AllowFireWithBlockedLOS)
				return false;
			Vector2 worldTurretLoc = Ship.Physics.Body.GetWorldPoint(Location);
			Vector2 t;
			Fixture fix = Sim.PhysicsWorld.ThickRayCastAny(
					worldTurretLoc,
					worldTargetLoc,
					out t,
					Category.Cat1, _isFixtureBlocking,
					Rules.TargetPathThickness);
			return fix != null;
		}

		private bool IsFixtureBlocking(Fixture f, Vector2 p)
		{
			// Returning false means the fixture is ignored by the cast.
			Ship fixShip = (Ship)f.Body.UserData;

			// Under direct control only fixtures of this turret's own ship can block.
			if (fixShip != Ship && IsUnderDirectControl)
				return false;
			if (!fixShip.ExistsInSim(Sim))
				return false;
			if (fixShip == Ship && Rules.IgnoreSourceShipLOSChecks)
				return false;

			// Junk ships, the turret's own part and enemy ships never block.
			if (fixShip.IsJunk)
				return false;

			// ignore the part this turret belongs to
			if (fixShip.Physics.GetContactPart(f, p) == Part)
				return false;

			if (fixShip.IsEnemiesWith(Ship))
				return false;

			// The ship being targeted never blocks its own shots; friendly Cat3 structures are
			// ignored when configured and this ship cannot damage them structurally.
			Ship targetShip = GetShipTarget(false, true);
			if (fixShip == targetShip)
				return false;

			// ignore friendly structures if configured
			if ((f.CollisionCategories & Category.Cat3) != 0 && Rules.IgnoreFriendlyStructureLOSChecks && !fixShip.CanBeDamagedBy(Ship, targetShip, HealthType.Structural))
				return false;

			return true;
		}

		private bool IsAimingAtTarget(Vector2 localTargetLoc)
		{
			Vector2 loc = Location;
			Direction desiredDir = loc.DirectionTo(ref localTargetLoc);
			// Absolute rotation is the relative rotation plus the mount direction, compared
			// against FireThresholdAngle.
			return (float)((_baseRelativeRot.Value + (float)_baseRot).AngularDistanceTo(desiredDir)) <= (float)Rules.FireThresholdAngle.GetValue(Part);
		}

		/// <summary>
		/// Returns the committed rotation, not the staged one.
		/// </summary>
		protected override Direction GetRotation()
		{
			return _baseRelativeRot.Value + (float)_baseRot;
		}

		protected override void OnAttachedRotationChanged(object sender, EventArgs e)
		{
			// The mount direction is refreshed first, so GetRotation already reflects the new
			// mount when the base handler runs.
			_baseRot = base.GetRotation();
			base.OnAttachedRotationChanged(sender, e);
		}

		/// <summary>
		/// A non-operational turret drops its target and auto-target index; the next search starts
		/// from scratch.
		/// </summary>
		protected sealed override void OnNonOperational2()
		{
			Target = null;
			_autoTargetIndex = null;
		}
	}
}
