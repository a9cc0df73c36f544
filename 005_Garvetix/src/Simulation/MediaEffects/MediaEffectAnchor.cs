/*
 * Places a media effect node at an offset from a ship part and smooths its motion between physics
 * steps. FixedUpdate samples the part's world location and rotation through the ship's physics and
 * sets the frame-of-reference velocity. Update then interpolates between the last two samples
 * using the fixed updater's TValue, and it sets roof opacity and a scaled intensity. The base
 * intensity follows outside changes to the node's intensity parameter and ignores the writes this
 * class makes itself.
 */
using System;
using Garvetix.Ships.Parts;
using Garvetix.Ships;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Timing;
using Garvetix.Simulation;
using Halfling;
using Halfling.Events;

namespace Garvetix.Simulation.MediaEffects
{
	internal class MediaEffectAnchor : SceneComponent
	{
		private readonly PartComponent _partComponent;
		private MultiMediaEffectNode _node;
		public Vector2D LocationOffset { get; set; }
		public Angle RotationOffset { get; set; }
		private Vector2D _prevLoc, _curLoc;
		private Direction _prevRot, _curRot;
		private float _baseIntensity;
		/// <summary>
		/// This flag is set around this class's own intensity writes, so the ValueChanged handler
		/// does not take a scaled value as the new base.
		/// </summary>
		private bool _isUpdatingIntensity;
		private readonly Func<float> _intensityFactor;
		
		public MediaEffectAnchor(PartComponent partComponent, Vector2D loc, Direction rot, Func<float> intensityFactor = null)
		{
			if (partComponent == null) throw new ArgumentNullException(nameof(partComponent));
			_partComponent = partComponent;
			_intensityFactor = intensityFactor;

			// Previous and current start out equal, so interpolation gives a still pose until the
			// second fixed step.
			_curLoc = loc;
			_curRot = rot;
			_prevLoc = _curLoc;
			_prevRot = _curRot;

			UpdateBucket = 3;
			FixedUpdateBucket = 10;
		}

		protected override void OnComponentAttached(SceneNode node)
		{
			_node = (MultiMediaEffectNode)node;
			if (_node.Parameters.TryGetWrapper(MediaEffectParam.Intensity, out Wrapper<float> intensity))
			{
				_baseIntensity = intensity.Value;
				intensity.ValueChanged += (_, _) =>
				{
					if (!_isUpdatingIntensity)
						_baseIntensity = intensity.Value;
				};
			}
			else
			{
				// A node without an intensity parameter gets a base of 1.
				_baseIntensity = 1;
			}
			// Calling Update here positions the node before its first frame.
			Update(RootNode);
		}

		protected override void Update(SceneRoot root)
		{
			var t = root.FixedUpdater.TValue;
			// A t of 0 gives the previous sample and 1 gives the current one. The lerp still runs
			// when the ship check below returns early.
			_node.Location = Vector2D.Lerp(_prevLoc, _curLoc, t);
			_node.Rotation = Direction.Lerp(_prevRot, _curRot, t);
			var ship = _partComponent.Ship;
			if (ship == null || ship.Root != root)
				return;
			_node.Parameters.Set(MediaEffectParam.RoofOpacity, ship.Renderer.RoofOpacity);
			float intensityFactor = _intensityFactor?.Invoke() ?? 1;
			// Factors below 0.025 are zeroed. For example, 0.02 gives an intensity of 0 instead of
			// 2 percent of the base.
			if (intensityFactor < .025)
				intensityFactor = 0;
			_isUpdatingIntensity = true;
			_node.Parameters.Set(MediaEffectParam.Intensity, _baseIntensity * intensityFactor * ship.Renderer.IntensityDampenFactor);
			_isUpdatingIntensity = false;
		}

		protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			var ship = _partComponent.Ship;
			if (ship == null || ship.Root != root)
				return;
			// The old current sample moves to previous before the new one is taken, so Update
			// always spans the last two fixed steps.
			_prevLoc = _curLoc;
			_prevRot = _curRot;
			_curLoc = GetPhysicsLocation();
			_curRot = GetPhysicsRotation();

			_node.Parameters.Set(MediaEffectParam.FrameOfReference, (Vector2D)ship.Physics.Body.GetLinearVelocityFromWorldPoint(_curLoc));
		}

		private Vector2D GetPhysicsLocation()
			=> _partComponent.Ship.Physics.TransformPointToWorld(_partComponent.Location + LocationOffset);

		private Direction GetPhysicsRotation()
			=> _partComponent.Ship.Physics.TransformRotationToWorld(_partComponent.Rotation + RotationOffset);

	}
}
