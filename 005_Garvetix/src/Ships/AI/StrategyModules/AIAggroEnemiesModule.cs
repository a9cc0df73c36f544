/*
 * Each AI tick picks the most attractive enemy near the ship and keeps an attack command on it,
 * and when no enemy qualifies it may send the ship to where its last target was last seen.
 * OnAITick calls FindBestTarget, which gathers ships inside the sight, radar or unlimited circle,
 * drops allies, non-enemies, ships the mode forbids and ships the player cannot see, and scores
 * the rest by closeness times cached firepower. Allies' attack targets are added to the
 * candidates, and the ally and target-switch factors adjust scores. State kept across ticks: the
 * current target, its last known circle, the ship's previous physical value and the firepower
 * cache.
 */
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career.TradeRoutes;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.AI.StrategyModules;

[ReflectiveSerialization(Explicit = true)]
internal partial class AIAggroEnemiesModule : AIStrategyModule
{
	[Serialize(Alias = "Target", Optional = true)]
	private Ship _target;

	/// <summary>
	/// Per-ship firepower and the logical time it was measured; not serialized, not hashed and not
	/// copied by Clone.
	/// </summary>
	private readonly Dictionary<Ship, (float Firepower, Time CacheCreationTime)> _cachedFirepowerRatings = new Dictionary<Ship, (float, Time)>();

	/// <summary>
	/// Refreshed on every tick that finds a target, cleared only when a chase toward it is given
	/// up.
	/// </summary>
	[Serialize(Alias = "LastKnownTargetLoc", Optional = true)]
	private Circle? _lastKnownTargetLoc;

	/// <summary>
	/// Physical value seen on the previous FindBestTarget call; a drop since then counts as taking
	/// damage and switches the search to radar for that tick.
	/// </summary>
	private int? _lastSelfValue;

	public AIAggroEnemiesModuleRules Rules { get; }

	public AIAggroEnemiesModule(AIAggroEnemiesModuleRules rules)
	{
		if (rules == null)
		{
			throw new System.ArgumentNullException("rules");
		}
		Rules = rules;
	}

	/// <summary>
	/// Only the target's ID joins the hash, with the default ID standing in when there is no
	/// target; the last known location and the caches are left out.
	/// </summary>
	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		base.GetIntegrityHash(iHash);
		(_target?.UniqueID ?? default(ObjectID)).GetIntegrityHash(iHash);
	}

	public override void OnEnteringStasis(Ship ship)
	{
		base.OnEnteringStasis(ship);
		// The last known location survives stasis, so a chase can still be considered afterwards.
		_target = null;
	}

	public override bool OnAITick(Ship ship, ShipAI ai)
	{
		// The chase only starts if a target existed on the previous tick and still exists and is
		// hostile. After that tick _target is null, so later ticks keep chasing only through
		// IsMovingToLastKnownTargetLoc.
		Ship oldTarget = _target;
		_target = FindBestTarget(ship, ai);
		if (_target == null)
		{
			if (Rules.GotoLastKnownTargetLocation && !Rules.RotateOnly && _lastKnownTargetLoc.HasValue)
			{
				Circle lastKnownLoc = _lastKnownTargetLoc.Value;
				// Once the ship overlaps the last known circle it falls through to return false
				// without clearing the location.
				if (!ship.DetWorldBoundingCircle.IntersectsWith(in lastKnownLoc))
				{
					if (IsMovingToLastKnownTargetLoc(ship))
					{
						return true;
					}
					if (oldTarget != null && oldTarget.ExistsInSim(ship.Sim) && oldTarget.IsEnemiesWith(ship))
					{
						ship.Commands.EnqueueCommand(new MoveCommand(ship, ship.Commands.AllocGlobalCommandID(), lastKnownLoc.Center));
						return true;
					}
					// The chase was dropped or replaced, so forget the location and stop chasing
					// on later ticks.
					_lastKnownTargetLoc = null;
				}
			}
			return false;
		}
		_lastKnownTargetLoc = _target.DetWorldBoundingCircle;
		// Skips re-enqueueing when the confirmed command already attacks this target, so the
		// attack is not restarted every tick.
		if (!IsAttackCommandForTarget(ship))
		{
			// With RotateOnly the ship only turns to face, so no movement avoidance applies.
			ship.Commands.EnqueueCommand(new AttackCommand(ship, ship.Commands.AllocGlobalCommandID(), _target, Rules.RotateOnly ? CollisionAvoidanceFlags.None : CollisionAvoidanceFlags.All));
		}
		return true;
	}

	public override AIStrategyModule Clone(AIParameters parameters)
	{
		// The clone shares Rules and the target; the last known location, previous self value and
		// firepower cache start empty.
		AIAggroEnemiesModule clone = new AIAggroEnemiesModule(Rules);
		clone._target = _target;
		return clone;
	}

	private Ship FindBestTarget(Ship ship, ShipAI ai)
	{
		SimRoot sim = ship.Sim;
		Vector2 dest = ship.DetWorldCenter;
		// If the mode would move the ship's own position, the ship is outside where AI may go, so
		// it picks no target.
		sim.Mode.ClampAIDestination(ship, ref dest);
		if (!dest.Equals(ship.DetWorldCenter))
		{
			return null;
		}
		// Acquire and unacquire ranges give hysteresis. Both compare squared distances from
		// ai.Origin: with range 1000 and the ship 1200 away, 1,440,000 > 1,000,000, so null.
		if (_target == null)
		{
			float? acquireRange = ai.Parameters?.TargetAcquireRangeFromOrigin;
			if (acquireRange.HasValue)
			{
				float range = acquireRange.GetValueOrDefault();
				if (dest.DistanceSquaredTo(ai.Origin) > range * range)
				{
					return null;
				}
			}
		}
		else
		{
			float? unacquireRange = ai.Parameters?.TargetUnacquireRangeFromOrigin;
			if (unacquireRange.HasValue)
			{
				float range = unacquireRange.GetValueOrDefault();
				if (dest.DistanceSquaredTo(ai.Origin) > range * range)
				{
					return null;
				}
			}
		}
		bool useRadar = Rules.AcquireAggroWithinRadar;
		// With radar acquisition off, ReleaseAggroWithinRadar still uses radar for a tick after
		// damage. Example: value 500 last call and 450 now gives radar; 450 again next call gives
		// sight.
		if (!useRadar && Rules.ReleaseAggroWithinRadar)
		{
			int basePhysicalValue = ship.BasePhysicalValue;
			int? lastSelfValue = _lastSelfValue;
			if (lastSelfValue.HasValue && basePhysicalValue < lastSelfValue.GetValueOrDefault())
			{
				useRadar = true;
			}
			_lastSelfValue = basePhysicalValue;
		}
		// Unlimited sight uses a circle at the origin with float.MaxValue radius, which catches
		// every ship.
		Circle circle = (sim.Mode.TeamHasUnlimitedSight(ship.Metadata.Team) ? new Circle(Vector2.Zero, float.MaxValue) : (useRadar ? ship.Sensors.DetWorldRadarCircle : ship.Sensors.DetWorldSightCircle));
		using TempList<Ship> candidates = TempList<Ship>.Alloc();
		sim.Ships.DetFindIntersectingWith(circle, candidates);
		// Keeps the current target as a candidate while it is still inside radar, even when the
		// search circle was only sight.
		if (Rules.ReleaseAggroWithinRadar && _target?.Sim != null && !candidates.Contains(_target))
		{
			Circle targetCircle = _target.DetWorldBoundingCircle;
			Circle radarCircle = ship.Sensors.DetWorldRadarCircle;
			if (targetCircle.IntersectsWith(in radarCircle))
			{
				candidates.Add(_target);
			}
		}
		// Targets that this player's other ships are attacking are gathered so their scores can be
		// scaled below.
		IReadOnlyList<Ship> shipsForPlayer = sim.Ships.GetShipsForPlayer(ship.Metadata.PlayerIndex);
		using TempHashSet<Ship> alliedTargets = TempHashSet<Ship>.Alloc();
		foreach (Ship playerShip in shipsForPlayer)
		{
			if (playerShip != ship && playerShip.Commands.CurConfirmedCommand is AttackCommand attackCommand && attackCommand.Target != null)
			{
				alliedTargets.Add(attackCommand.Target);
			}
		}
		Ship result = null;
		float bestScore = 0f;
		float bestTieBreak = 0f;
		Circle ownCircle = ship.DetWorldBoundingCircle;
		// Count is re-read every pass because allied candidates append their own attack targets,
		// which get scored later in this same loop. Contains keeps duplicates out.
		for (int i = 0; i < candidates.Count; i++)
		{
			Ship candidate = candidates[i];
			if (candidate == ship)
			{
				continue;
			}
			if (ship.IsAlliesWith(candidate))
			{
				if (candidate.Commands.CurConfirmedCommand is AttackCommand attackCommand && !candidates.Contains(attackCommand.Target) && attackCommand.IsValid())
				{
					candidates.Add(attackCommand.Target);
				}
				continue;
			}
			if (!ship.IsEnemiesWith(candidate) || !sim.Mode.AllowAIToAttack(ship, candidate))
			{
				continue;
			}
			// && binds tighter than ||: new candidates need radar when useRadar is set, and the
			// current target needs radar under ReleaseAggroWithinRadar. All others need sight.
			if (useRadar && _target != candidate || (Rules.ReleaseAggroWithinRadar && _target == candidate))
			{
				if (!candidate.IsWithinRadarOfPlayer(ship.Metadata.PlayerIndex))
				{
					continue;
				}
			}
			else if (!candidate.IsWithinSightOfPlayer(ship.Metadata.PlayerIndex))
			{
				continue;
			}
			Circle candidateCircle = candidate.DetWorldBoundingCircle;
			// Distance is clamped to at least 1, so touching ships give 1. With exponent 1 and
			// distance 10, closeness is 0.1; exponent 2 gives 0.01.
			float closeness = ((float)Mathx.Pow(1f / Mathx.Max(ownCircle.DistanceTo(in candidateCircle), 1f), Rules.TargetDistanceFactorExponent));
			float shipFirepowerRating = GetShipFirepowerRating(candidate);
			sim.Mode.ModifyAIAttackValue(ship, candidate, ref shipFirepowerRating);
			float score = closeness * shipFirepowerRating;
			// Mass times closeness decides between equal scores, such as candidates whose
			// firepower is zero.
			float tieBreak = candidate.Parts.Mass * closeness;
			if (alliedTargets.Contains(candidate))
			{
				score *= Rules.AlreadyTargetedByAllyFactor;
				tieBreak *= Rules.AlreadyTargetedByAllyFactor;
			}
			if (candidate == _target)
			{
				// A factor above 1 makes the current target harder to replace; below 1 makes
				// switching easier.
				score *= Rules.TargetSwitchThresholdFactor;
				tieBreak *= Rules.TargetSwitchThresholdFactor;
			}
			// Best values start at 0, so a candidate wins only with a positive score, or with
			// score 0 and a positive tie-break.
			if (score > bestScore || (float.Equals(score, bestScore) && tieBreak > bestTieBreak))
			{
				result = candidate;
				bestScore = score;
				bestTieBreak = tieBreak;
			}
		}
		return result;
	}

	private float GetShipFirepowerRating(Ship ship)
	{
		SimRoot sim = ship.Sim;
		// A cached rating is reused while it is younger than TargetFirepowerCacheTime. With a
		// cache time of 2 s, a value stored at 10 s is reused until just before 12 s and
		// recomputed from 12 s on.
		if (_cachedFirepowerRatings.TryGetValue(ship, out (float, Time) cached) && cached.Item2 > sim.LogicalTime - Rules.TargetFirepowerCacheTime)
		{
			return cached.Item1;
		}
		float totalFirePower = ship.Weapons.GetTotalFirePower();
		_cachedFirepowerRatings[ship] = (totalFirePower, sim.LogicalTime);
		return totalFirePower;
	}

	/// <summary>
	/// Whether the ship is already on its way to where the target was last seen.
	/// </summary>
	private bool IsMovingToLastKnownTargetLoc(Ship ship)
	{
		return _lastKnownTargetLoc.HasValue
			&& ship.Commands.CurConfirmedCommand is MoveCommand moveCommand
			&& moveCommand.Location == _lastKnownTargetLoc.Value.Center;
	}

	private bool IsAttackCommandForTarget(Ship ship)
	{
		AttackCommand attackCommand = ship.Commands.CurConfirmedCommand as AttackCommand;
		return attackCommand != null && attackCommand.Target == _target;
	}
}
