using System.Diagnostics.CodeAnalysis;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation.Stasis;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Colliders;
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Performance;
using Halfling.Physics2D.Dynamics;

namespace Garvetix.Ships.AI.TargetingModules
{
	/// <summary>
	/// Targets parts by their <see cref="PartRules.AIValueFactor">value</see>.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class AIValueTargeterModule : AITargetingModule
	{
		public AIValueTargeterModuleRules Rules { get; }

		/// <summary>
		/// Serialized under the alias "PartTarget" and optional, so saves without it load with no
		/// remembered target.
		/// </summary>
		[Serialize(Alias = "PartTarget", Optional = true)]
		Part _partTarget;

		// Constructors.
		////////////////

		public AIValueTargeterModule(AIValueTargeterModuleRules rules)
			: base()
		{
			// Rules is read on every update, so a null is rejected here rather than failing later
			// inside targeting.
			if (rules == null) throw new ArgumentNullException(nameof(rules));

			this.Rules = rules;
		}

		// Public methods.
		//////////////////

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			// The remembered part's location is hashed, not the part itself; with no target a
			// sentinel of (int.MinValue, int.MinValue) is hashed so that "no target" still feeds a
			// fixed value into the hash.
			base.GetIntegrityHash(iHash);

			(_partTarget?.Location ?? new IntVector2(int.MinValue, int.MinValue)).GetIntegrityHash(iHash);
		}

		public override void OnEnteringStasis(Ship ship)
		{
			base.OnEnteringStasis(ship);

			// Dropping the target on stasis means the next search starts fresh instead of
			// favouring a part from before.
			_partTarget = null;
		}

		/// <summary>
		/// Weapons that get an explicit target here are removed from the list, so later modules
		/// only see the weapons left over.
		/// </summary>
		public override void TargetWeapons(Ship ship, ShipAI ai, List<Weapon> weapons)
		{
			var ourAttackCmd = ship.Commands.CurConfirmedCommand as AttackCommand;
			var targetShip = ourAttackCmd?.Target;
			if (targetShip?.Physics.Body != null)
			{
				// If our part target is on a different ship (should be impossible), unassign it.
				if (_partTarget != null)
					if (_partTarget.Ship == null || _partTarget.Ship != targetShip)
						_partTarget = null;

				// Find the best part target; update our remembered part if it now has a better value.
				_partTarget = FindBestPartTarget(ship, targetShip);
			}
			else
			{
				// With no confirmed attack command, or a target ship without a physics body,
				// nothing is targeted.
				_partTarget = null;
			}

			// If we have a part target, aim every weapon whose ship-wide explicit targeting isn't suppressed at it.
			if (_partTarget != null)
			{
				// Iterates backwards because matched weapons are removed from the list during the
				// loop.
				for (int i = weapons.Count - 1; i >= 0; --i)
				{
					var weapon = weapons[i];
					if (!weapon.Rules.IsShipWideExplicitTargetingSuppressed(weapon.Ship, _partTarget))
					{
						// A new target is only enqueued when the confirmed one differs, so an
						// unchanged target doesn't get a fresh global target ID each update.
						if (weapon.ExplicitTargets.CurConfirmedTarget?.Target != _partTarget)
						{
							var wt = new WeaponTarget(weapon, _partTarget, ship.Weapons.AllocGlobalTargetID())
							{
								PlayerTimeGiven = App.Clock.Time
							};
							weapon.ExplicitTargets.EnqueueTarget(wt, false, true);
						}
						// Removed even when no new target was enqueued, since the weapon is
						// already aimed at this part.
						weapons.RemoveAt(i);
					}
				}
			}
		}

		/// <summary>
		/// Copies the remembered part so the clone keeps the same target and its switching bias.
		/// </summary>
		public override AITargetingModule Clone(AIParameters parameters)
			=> new AIValueTargeterModule(Rules) { _partTarget = _partTarget };

		/// <summary>
		/// Only AIValueFactor decides between the two pools: any value of zero or less counts as
		/// "zero value". The current target is left out here and re-added at the head of the
		/// checked list below.
		/// </summary>
		Part FindBestPartTarget(Ship ourShip, Ship targetShip)
		{
			// Keep a set of target parts with positive values and a set of those with zero values.
			using (var positiveValueParts = TempList<Part>.Alloc())
			using (var zeroValueParts = TempList<Part>.Alloc())
			{
				for (int i = 0; i < targetShip.Parts.Count; ++i)
				{
					var part = targetShip.Parts[i];
					if (part != _partTarget)
					{
						if (part.Rules.AIValueFactor > 0)
							positiveValueParts.Add(part);
						else
							zeroValueParts.Add(part);
					}
				}

				// Return the highest-valued positive-value part target.
				var result = FindBestPartTarget(ourShip, targetShip, positiveValueParts);

				// Ahh well, just return a random part target with zero value.
				result ??= zeroValueParts.Count > 0 ? ourShip.Rand.SelectElement(zeroValueParts) : null;

				// Returns null only when the target ship has no parts other than the current
				// target and the current target itself is null.
				return result;
			}
		}

		/// <summary>
		/// Starts from the current target, so when no candidate beats it (or the list is empty) the
		/// old target is kept. Candidates are removed from potentialTargets, changing the caller's
		/// list.
		/// </summary>
		Part FindBestPartTarget(Ship ourShip, Ship targetShip, List<Part> potentialTargets)
		{
			using (var result = TempWrapper<Part>.Alloc(_partTarget))
			{
				if (potentialTargets.Count > 0)
				{
					using (var checkedTargets = TempList<Part>.Alloc())
					{
						// The current target is re-checked each update, so its value can drop once
						// something blocks it.
						if (_partTarget != null)
							checkedTargets.Add(_partTarget);

						// Remove some random potential targets from the list and add them to the set of checked
						// target parts, to be checked in parallel.  We'll stop checking if we run out of potential
						// targets to check.
						for (int i = 0; i < Rules.TargetChecksPerUpdate && potentialTargets.Count > 0; ++i)
							checkedTargets.Add(ourShip.Rand.RemoveElement(potentialTargets));

						// Starting at zero means a candidate must have a value above zero to
						// replace the result. A candidate tied at zero with a lower index can
						// still replace it.
						using var bestValue = TempWrapper<float>.Alloc(0);
						using var bestIdx = TempWrapper<int>.Alloc(int.MaxValue);
						// State is passed in one pooled wrapper instead of captured by the lambda,
						// to keep closure allocations out of the parallel call.
						using var data = TempWrapper<(AIValueTargeterModule Me, TempWrapper<Part> Result, TempList<Part> CheckedTargets,
							Ship OurShip, TempWrapper<float> BestValue, TempWrapper<int> BestIdx)>.Alloc(
							(this, result, checkedTargets, ourShip, bestValue, bestIdx));
						FastParallel.For(0, checkedTargets.Count, (from, to, data) =>
						{
							var (me, result, checkedTargets, ourShip, bestValue, bestIdx) =
								((TempWrapper<(AIValueTargeterModule, TempWrapper<Part>, TempList<Part>, Ship,
									TempWrapper<float>, TempWrapper<int>)>)data).Value;

							for (int i = from; i < to; ++i)
							{
								var targetPart = checkedTargets[i];
								var value = me.GetPartTargetValue(ourShip, targetPart);

								// Multiply the current target part's value by the target switching threshold factor to discourage
								// thrashing between different part targets.
								if (targetPart == me._partTarget)
									value *= me.Rules.TargetSwitchThresholdFactor;
								// Each item's value is computed outside the lock; only the
								// compare-and-swap is serialized. The index tie-break keeps the
								// choice the same whatever the thread order, which the integrity
								// hash depends on.
								lock (checkedTargets)
								{
									// If the value equals the current best value, prefer the part target that comes first
									// in the checked list, as a sequential loop over the list would have done.
									if (value > bestValue.Value
										|| value.Equals(bestValue.Value) && i < bestIdx.Value)
									{
										result.Value = targetPart;
										bestValue.Value = value;
										bestIdx.Value = i;
									}
								}
							}
						}, data, false, null, nameof(FindBestPartTarget));
					}
				}

				return result.Value;
			}
		}

		/// <summary>
		/// Base value is AIValueFactor × Cost. It falls by TargetValueFactorPerPenetrationDist
		/// raised to the distance from the first hit to the part centre. For example, a factor of
		/// 0.5 and a distance of 2 give 0.25 of the base.
		/// </summary>
		float GetPartTargetValue(Ship ourShip, Part targetPart)
		{
			// Cast a ray from our ship towards the part's center to find the first fixture in the way.
			var fixture = targetPart.Ship.Physics.Body.RayCastFirst(targetPart.Ship.DetTransformPointFromWorld(ourShip.DetWorldCenter),
				targetPart.LocalCenter, out var hitPos, out var collisionNormal, Category.Cat1, 0f, null);
			var value = targetPart.Rules.AIValueFactor * targetPart.Rules.Cost;
			if (fixture != null)
			{
				// A part that is the first thing hit is unobstructed and keeps its full value.
				var collidingPart = targetPart.Ship.Physics.GetLocalContactPart(fixture, hitPos, out BaseCollider collider);

				// Decrease the value of the target part based on how far the ray has to penetrate
				// past the first hit to reach the target part's center.
				if (targetPart != collidingPart)
				{
					var partLocalCenter = targetPart.LocalCenter;
					var penetrationDist = partLocalCenter.DistanceTo(ref hitPos);
					var factor = Mathx.Pow(Rules.TargetValueFactorPerPenetrationDist, penetrationDist);
					value *= factor;
				}
			}
			return value;
		}
	}
}
