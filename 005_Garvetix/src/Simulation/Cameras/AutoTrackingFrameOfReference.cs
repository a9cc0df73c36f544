/*
 * Moves a scene node so the view follows the ships the player cares about. Each Update first
 * refreshes a table of tracked targets, each with a weight from 0 to 1, and then shifts the node
 * by the weighted mean of how far those targets moved. Focus targets always get full weight. When
 * AutoTrackOnScreenShips is set, significant on-screen ships within radar fade in over
 * AutoTrackRampTime and fade out once they leave the screen. The node reports that move divided by
 * the frame time as one velocity for every point. OnShipTeleported resets a ship's stored centres
 * so the jump is not followed.
 */
#region using
using System;
using System.Linq;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Timing;
using JetBrains.Annotations;
using static System.FormattableString;
#endregion

namespace Garvetix.Simulation.Cameras
{
	internal partial class AutoTrackingFrameOfReference : SceneNode, IFrameOfReference
	{
		/// <summary>
		/// Scene whose camera supplies the focus targets and whose ship list supplies the on-screen
		/// ships.
		/// </summary>
		private readonly SimRoot _sim;
		/// <summary>
		/// Per-target memory kept between updates: the weight in the mean and the centres seen last
		/// time. A new track starts at the target's current centres, so its first delta is zero.
		/// </summary>
		private class TrackingState
		{
			public float Ramp;
			public Vector2 LastWorldCenter;
			public Vector2 LastLocalCenter;
			public bool WasOnScreen;
			public TrackingState(IFocusTarget target)
			{
				LastWorldCenter = target.WorldCenter;
				// Only ships have a parts centre, so other targets get zero here and never get the
				// parts correction.
				LastLocalCenter = (target as Ship)?.Parts.LocalCenter ?? Vector2.Zero;
			}
		}
		/// <summary>
		/// Keyed by target, so a ship that is both focused and on screen has a single entry.
		/// </summary>
		private readonly System.Collections.Generic.Dictionary<IFocusTarget, TrackingState> _trackedTargets = new System.Collections.Generic.Dictionary<IFocusTarget, TrackingState>();
		public CameraRules Rules => GameApp.Rules.Simulation.Camera;
		/// <summary>
		/// Move of the last update divided by its frame time.
		/// </summary>
		private Vector2 _velocity;

		public AutoTrackingFrameOfReference(SimRoot sim)
			:base("unnamed node")
		{
			if (sim == null)
				throw new ArgumentNullException(nameof(sim));
			_sim = sim;
		}

		public void Update()
		{
			// Tracks must be added or removed before the move is measured, so the weights used
			// below are the ones for this frame.
			UpdateTrackedShips();
			UpdateLocVel();
		}

		public Vector2 GetVelocityAtWorldPoint(Vector2 point)
		{
			// The frame only translates, so every point gets the same velocity and the argument is
			// not used.
			return _velocity;
		}

		public void OnShipTeleported([NotNull] Ship ship)
		{
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));
			// An untracked ship needs nothing, because a new track takes its centres when it is
			// created.
			if (_trackedTargets.TryGetValue(ship, out var trackingState))
			{
				trackingState.LastWorldCenter = ship.WorldCenter;
				trackingState.LastLocalCenter = ship.Parts.LocalCenter;
			}
		}

		bool IFrameOfReference.IsSignificant => true;
		bool IFrameOfReference.AllowZoomAtCursor => true;
		
		bool IFrameOfReference.ExistsInScene(SceneRoot scene)
		{
			// The node exists in a scene when that scene is its root.
			return Root == scene;
		}

		bool IFrameOfReference.ShouldCancel(BaseViewController viewController)
		{
			return false;
		}

		IFrameOfReference IFrameOfReference.SelectionRectFrameOfReference => this;

		private void UpdateTrackedShips()
		{
			// Ensure focus targets are in _trackedTargets
			foreach (var t in _sim.Camera.ViewController.FocusTargets)
			{
				// Targets outside this simulation's scene are never tracked.
				if (!t.ExistsInScene(_sim))
					continue;
				if (!_trackedTargets.TryGetValue(t, out var trackingState))
					_trackedTargets.Add(t, trackingState = new TrackingState(t));
				// Focus targets keep full weight every frame. Clearing WasOnScreen means a target
				// that stops being focused while off screen is dropped at once instead of fading.
				// The on-screen loop below sets the flag back for a target that is also visible.
				trackingState.Ramp = 1;
				trackingState.WasOnScreen = false;
			}

			// Get list of all on-screen ships
			using (var ships = TempHashSet<Ship>.Alloc())
			{
				// With the setting off, ships stays empty, so ships that were tracked for being on
				// screen fade out below.
				if (Settings.AutoTrackOnScreenShips)
				{
					_sim.Ships.GetOnScreen(ships, s => s.IsSignificant && s.IsWithinRadarOfLocalPlayer);

					// Update existing tracks, add new tracks
					foreach (var ship in ships)
					{
						if (!_trackedTargets.TryGetValue(ship, out var trackingState))
							_trackedTargets.Add(ship, trackingState = new TrackingState(ship));
						// Weight rises by frame time over ramp time and is capped at 1. With a
						// ramp time of 0.5 and a frame of 0.1, a new ship goes 0.2, 0.4 and so on,
						// reaching 1 after five frames.
						trackingState.Ramp = Mathx.Min(trackingState.Ramp + App.Clock.DeltaTime / Rules.AutoTrackRampTime, 1);
						trackingState.WasOnScreen = true;
					}
				}

				// Update untracked targets
				using (var toRemove = TempList<IFocusTarget>.Alloc())
				{
					// Removals are gathered first because removing from a Dictionary while
					// enumerating it throws.
					foreach (var (target, trackingState) in _trackedTargets)
					{
						if (ships.Contains(target) || _sim.Camera.ViewController.FocusTargets.Contains(target))
							continue;
						// Ships that were on screen fade by the same step they grew by. Tracks
						// that were only focus targets drop to 0 at once.
						if (trackingState.WasOnScreen)
							trackingState.Ramp -= App.Clock.DeltaTime / Rules.AutoTrackRampTime;
						else
							trackingState.Ramp = 0;
						// A target that has left the scene is dropped even if it still has weight.
						if (trackingState.Ramp <= 0 || !target.ExistsInScene(_sim))
							toRemove.Add(target);
					}
					foreach (var target in toRemove)
					{
						_trackedTargets.Remove(target);
					}
				}
			}
		}

		/// <summary>
		/// Moves the frame by the ramp-weighted mean of how far the tracked targets moved since the
		/// last update, and takes that motion over the frame time as its velocity. A ship whose
		/// centre shifted because it gained or lost parts did not move by that shift.
		/// </summary>
		private void UpdateLocVel()
		{
			Vector2 deltaSum = Vector2.Zero;
			float weightSum = 0;
			foreach (var (target, trackingState) in _trackedTargets)
			{
				Vector2 worldCenter = target.WorldCenter;
				Vector2 delta = worldCenter - trackingState.LastWorldCenter;
				// For example, a ship that loses parts so that its local centre moves from (0,0)
				// to (1,0) has its world centre jump by that offset turned into world space.
				// Subtracting the turned offset leaves only the ship's real motion.
				if (target is Ship ship)
				{
					Vector2 localCenter = ship.Parts.LocalCenter;
					delta -= ship.TransformOffsetToWorld(localCenter - trackingState.LastLocalCenter);
					trackingState.LastLocalCenter = localCenter;
				}
				trackingState.LastWorldCenter = worldCenter;

				deltaSum += delta * trackingState.Ramp;
				weightSum += trackingState.Ramp;
			}

			// With no tracked targets, or all weights at 0, the frame stays where it is.
			Vector2 move = weightSum > 0 ? deltaSum / weightSum : Vector2.Zero;
			Location += move;
			float dt = App.Clock.DeltaTime;
			// A zero frame time, for example while paused, gives zero velocity instead of dividing
			// by zero.
			_velocity = dt > 0 ? move / dt : Vector2.Zero;
		}

		#region Trivial wrapper methods
		/// <summary>
		/// Forwards subscribers to the node's own transform event.
		/// </summary>
		event EventHandler<EventArgs> IFrameOfReference.WorldTransformChanged
		{
			add { WorldTransformChanged += value; }
			remove { WorldTransformChanged -= value; }
		}

		Direction IFrameOfReference.Rotation => Rotation;

		Vector2 IFrameOfReference.TransformPointToWorld(Vector2 point) => TransformPointToWorld(point);

		Vector2 IFrameOfReference.TransformPointFromWorld(Vector2 point) => TransformPointFromWorld(point);

		Vector2 IFrameOfReference.TransformOffsetToWorld(Vector2 offset) => TransformOffsetToWorld(offset);

		Vector2 IFrameOfReference.TransformOffsetFromWorld(Vector2 offset) => TransformOffsetFromWorld(offset);

		T IFrameOfReference.TransformShapeToWorld<T>(T shape) => TransformShapeToWorld(shape);

		IShape IFrameOfReference.TransformShapeToWorld(IShape shape) => TransformShapeToWorld(shape);

		T IFrameOfReference.TransformShapeFromWorld<T>(T shape) => TransformShapeFromWorld(shape);

		IShape IFrameOfReference.TransformShapeFromWorld(IShape shape) => TransformShapeFromWorld(shape);

		float IFrameOfReference.TransformScaleToWorld(float scale) => TransformScaleToWorld(scale);

		float IFrameOfReference.TransformScaleFromWorld(float scale) => TransformScaleFromWorld(scale);
		#endregion
	}
}
