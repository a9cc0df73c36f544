using Garvetix.Ships;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Halfling.Geometry;
using Halfling.Timing;

namespace Garvetix.Simulation.HitEffects
{
	/// <summary>
	///		Implements anchoring a world point to a hit ship for a delay of simulation time.
	///		If the hit target vanishes, the last known world position is used.
	/// </summary>
	internal class HitEffectDelay
	{
		/// <summary>
		/// Anchors a hit point to the struck ship for the delay, so it follows the ship while it
		/// still exists in the sim.
		/// </summary>
		SimRoot _sim;
		Time _logicalTimeAtStart;
		Time _delay;
		Vector2 _worldPointAtStart;
		Vector2 _anchorRelativeLocation;
		Ship _hitShip;

		/// <summary>
		///		Returns whether the delay is still running.
		/// </summary>
		[MemberNotNullWhen(true, nameof(_sim))]
		public bool IsRunning { [MemberNotNullWhen(true, nameof(_sim))] get; [MemberNotNullWhen(true, nameof(_sim))] private set; }

		/// <summary>
		///		Returns the delay time until the current world point will become the result of <see cref="StartDelay(SimRoot, Time, Vector2, Ship)"/>.
		/// </summary>
		public Time RemainingDelay => IsRunning ? _delay - (_sim.LogicalTime - _logicalTimeAtStart) : 0;

		/// <summary>
		///		Returns the current world point of the delay, or the initial one if it is not anchored to an existing ship.
		/// </summary>
		public Vector2 CurrentWorldPoint => IsAnchoredToShip() ? _hitShip.DetTransformPointToWorld(_anchorRelativeLocation) : _worldPointAtStart;

		/// <summary>
		/// Throws if a delay is already running on this instance.
		/// </summary>
		public ValueTask<Vector2> StartDelay(SimRoot sim, Time delay, Vector2 worldPoint, Ship hitShip)
		{
			if (IsRunning)
				throw new System.InvalidOperationException($"The delay is already running.");

			SetupDelay(sim, delay, worldPoint, hitShip);
			return StartDelay();
		}

		public static ValueTask<Vector2> Delay(SimRoot sim, Time delay, Vector2 worldPoint, Ship hitShip)
		{
			// A zero or negative delay completes at once with the given point and allocates
			// nothing.
			if (delay <= 0f)
				return ValueTask.FromResult(worldPoint);

			HitEffectDelay hitEffectDelay = new HitEffectDelay();
			return hitEffectDelay.StartDelay(sim, delay, worldPoint, hitShip);
		}

		public static ValueTask<Vector2> Delay(SimRoot sim, Time delay, Vector2 worldPoint, Ship hitShip, out HitEffectDelay hitEffectDelay)
		{
			hitEffectDelay = new HitEffectDelay();
			return hitEffectDelay.StartDelay(sim, delay, worldPoint, hitShip);
		}

		[MemberNotNull(nameof(_sim))]
		private void SetupDelay(SimRoot sim, Time delay, Vector2 worldPoint, Ship hitShip)
		{
			_sim = sim;
			_logicalTimeAtStart = _sim.LogicalTime;
			_delay = delay;
			_worldPointAtStart = worldPoint;
			_hitShip = hitShip;
		}

		private async ValueTask<Vector2> StartDelay()
		{
			// Start time is taken again here so RemainingDelay is measured from when waiting
			// actually begins.
			_logicalTimeAtStart = _sim.LogicalTime;

			if (_delay <= 0f)
				return _worldPointAtStart;

			IsRunning = true;
			if (IsAnchoredToShip())
			{
				// Stored in ship-local space, so the world point after the wait reflects the
				// ship's movement.
				_anchorRelativeLocation = _hitShip.DetTransformPointFromWorld(_worldPointAtStart);
				await _sim.UntilLogicalTimeElapsed(_delay);
				IsRunning = false;

				// Re-checks the anchor: if the ship left the sim during the wait, the starting
				// world point is returned.
				return CurrentWorldPoint;
			}
			else
			{
				_anchorRelativeLocation = _worldPointAtStart;
				await _sim.UntilLogicalTimeElapsed(_delay);
				IsRunning = false;

				return _worldPointAtStart;
			}
		}

		[MemberNotNullWhen(true, nameof(_hitShip))]
		private bool IsAnchoredToShip()
		{
			// A ship no longer in the sim counts as unanchored.
			return _hitShip != null && _hitShip.ExistsInSim(_sim);
		}
	}
}
