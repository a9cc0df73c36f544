/*
 * Keeps a MultiEffectNode attached to a ship part. Each update places the node at the part's
 * offset location and rotation in the ship's transform, and passes on the ship's velocity at that
 * point and its roof opacity. It also rescales the node's intensity from its original value by
 * optional intensity and speed factors and the renderer's dampen factor. Attaching captures that
 * original intensity and runs one update at once.
 */
using System;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Scene2D;

namespace Garvetix.Simulation.Effects
{
	internal class EffectAnchor : SceneComponent
	{
		public Vector2D LocationOffset { get; set; }
		public Angle RotationOffset { get; set; }

		private readonly PartComponent _partComponent;
		private readonly IPartComponentFactor _intensityFactor;
		private readonly IPartComponentFactor _speedFactor;
		private MultiEffectNode _node;
		private float _baseIntensity;

		public EffectAnchor(PartComponent partComponent,
			IPartComponentFactor intensityFactor = null,
			IPartComponentFactor speedFactor = null)
		{
			if (partComponent == null) throw new ArgumentNullException(nameof(partComponent));
			_partComponent = partComponent;
			_intensityFactor = intensityFactor;
			_speedFactor = speedFactor;
			UpdateBucket = 18;
		}

		protected override void OnComponentAttached(SceneNode node)
		{
			// Attaching this component to any other node type throws an invalid cast.
			_node = (MultiEffectNode)node;
			// Captured once, so each update multiplies the original intensity rather than
			// compounding on the previous result.
			_baseIntensity = _node.Parameters.Intensity;
			Update(RootNode);
		}

		protected override void Update(SceneRoot root)
		{
			var ship = _partComponent.Ship;
			if (ship != null)
			{
				// GameRoot check needed in case Effect was loaded in ShipLools, which is editor-side
				if (ship.Game != null)
				{
					var shipTransform = ship.LocalTransform;
					var loc = shipTransform.Transform(_partComponent.Location + LocationOffset);
					_node.Location = loc;
					_node.Parameters.InheritVelocity = (Vector2D)ship.Physics.Body.GetLinearVelocityFromWorldPoint(loc);
					_node.Rotation =(Direction) ((float)ship.Rotation + _partComponent.Rotation + RotationOffset);
					_node.Parameters.RoofOpacity = ship.Renderer.RoofOpacity;
				}

				const float factorDead = 0f;

				var speedFactor = 1f;
				if (_speedFactor != null)
				{
					var speed = _speedFactor.Factor;
					_node.Parameters.Speed = speed;
					// A speed of 0.025 gives a factor of 0.5, so the intensity fades out as speed
					// approaches zero.
					speedFactor = Halfling.Mathx.InverseLerp(0f, 0.05f, speed);
				}

				var intensityFactor = _intensityFactor?.Factor ?? 1f;

				// cut off to 0 below a certain threshold to avoid extremely long falloff tail
				if (intensityFactor < 0.025) intensityFactor = factorDead;

				// Example: base 2, intensity factor 0.5, dampen 1 and speed factor 1 give 1; an
				// intensity factor of 0.02 is cut to 0 and gives 0.
				_node.Parameters.Intensity = _baseIntensity * intensityFactor * ship.Renderer.IntensityDampenFactor * speedFactor;
			}
		}
	}
}
