using System;
using Garvetix.Game;
using Halfling;
using Halfling.Geometry;
using Halfling.Performance;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Simulation.Effects
{
	/// <summary>
	/// <para>A SimEffect is a full blown game-side Effect (visual effect like explosions,
	/// sounds etc. that are triggered as a result of gameplay events).</para>
	/// <para>The difference to a visual-only Effect which can be used by gameplay objects as a building block
	/// is that it can be controlled by them (be triggered/stopped by events), introduce new Effect-building-blocks
	/// by extending the set of effect rules and send events back at the appropriate time.</para>
	/// </summary>
	internal abstract class SimEffect : SceneComponent
	{
		public event EventHandler<EventArgs> Finished;

		public SimEffectRules Rules { get; }
		public EffectParameters Parameters { get; }

		public SimRoot Sim => RootNode as SimRoot;
		public GameRoot Game => Sim.Game;

		protected SimEffect(SimEffectRules rules, EffectParameters parameters)
		{
			if (rules == null) throw new ArgumentNullException(nameof(rules));
			Rules = rules;
			Parameters = parameters;
		}

		public override string ToString()
		{
			return GetType().Name;
		}

		/// <summary>
		/// Returns true only when a delayed play was scheduled, in which case the caller must not
		/// play now.
		/// </summary>
		protected bool ConfigureOneShotDelay(Time delay, bool suppressDelay)
		{
			if (!suppressDelay && delay > 0f)
			{
				DelayOneShot(delay);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Async void, so exceptions are not observed by any caller; if the delayed play is
		/// refused, Finished is still raised so owners are not left waiting.
		/// </summary>
		private async void DelayOneShot(Time delay)
		{
			await RootNode.Clock.UntilElapsed(delay);
			if (!PlayOneShot(suppressDelay: true))
				OnFinished();
		}

		protected virtual void OnFinished()
		{
			Finished?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Measures distance from the camera in half-screen units using the larger axis, so the
		/// view edge is 1 in any aspect ratio; with a 200x100 view, an offset of (50, 40) gives
		/// max(0.5, 0.8) = 0.8.
		/// </summary>
		protected float GetViewScaledDistanceFactor(FloatLookupTable distToFactor, bool useBeamSegment = false, bool checkInSight = false)
		{
			var cameraLoc = Sim.Camera.Location;
			var objLoc = Node.Location;

			if (useBeamSegment)
			{
				// For beams, the closest point on the beam to the camera stands in for the node
				// location.
				objLoc = new Segment(objLoc, objLoc + Vector2D.FromAngle(Node.Rotation) * Parameters.BeamLength).FindClosestPoint(cameraLoc);
			}

			if (checkInSight && !Sim.Ships.LocalPlayerSightCirclesContains(Node.Location))
				return 0f;

			var diff = cameraLoc - objLoc;
			var halfScreenSize = Sim.WorldViewRect.Size / 2f;

			// A zero-sized view would divide by zero, so it yields no effect instead.
			if (halfScreenSize.X == 0f || halfScreenSize.Y == 0f) return 0f;

			var scaledDiff = new Vector2D(diff.X / halfScreenSize.X, diff.Y / halfScreenSize.Y);

			var maxDist = Mathx.Max(Mathx.Abs(scaledDiff.X), Mathx.Abs(scaledDiff.Y));

			return distToFactor.Lookup(maxDist);
		}

		protected float GetZoomFactor(FloatLookupTable distToFactor)
		{
			var zoom = Sim.Camera.UniformScale;
			return distToFactor.Lookup(zoom);
		}

		/// <summary>
		/// Starts a "one-shot" variant of this effect (effect that plays once and then raises the Finished event)
		/// on this effect's Node.
		/// </summary>
		/// <param name="suppressDelay">Set this to true to suppress this rule's Delay value before playing. This is a way to introduce our own Delay scheduling model that overrides the Rule's Delay value.</param>
		/// <returns>True if the effect started; otherwise, false (in which case the Finished event will not be fired).</returns>
		public abstract bool PlayOneShot(bool suppressDelay = false);

		public abstract void PlayContinuous();
		public abstract void EndContinuous();
	}
}
