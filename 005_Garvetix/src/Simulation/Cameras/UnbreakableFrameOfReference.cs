/*
 * Wraps another frame of reference and forwards every transform, velocity, rotation, scene check
 * and change event to it. ShouldCancel, however, always answers false, whatever the wrapped frame
 * would say. It also always reports itself as significant, allows zoom at the cursor, and names
 * itself as the selection-rectangle frame. A view controller holding this wrapper therefore
 * follows the wrapped frame's motion, but never gets a cancel answer from it.
 */
using Halfling.Scene2D;
using Halfling.Geometry;
using System;
using Garvetix.Simulation;
using Garvetix.Ships;

namespace Garvetix.Simulation.Cameras
{
	internal class UnbreakableFrameOfReference : IFrameOfReference
	{
		#region Fields

		private readonly IFrameOfReference _frameOfReference;

		#endregion

		#region Constructors

		public UnbreakableFrameOfReference(IFrameOfReference frameOfReference)
		{
			// Rejecting null here lets every forwarding member dereference the wrapped frame
			// without its own check.
			if (frameOfReference == null) throw new ArgumentNullException(nameof(frameOfReference));

			_frameOfReference = frameOfReference;
		}

		#endregion

		#region Events

		public event EventHandler<EventArgs> WorldTransformChanged
		{
			// Handlers are stored on the wrapped frame, so adding through the wrapper and removing
			// through it reach the same subscription list.
			add => _frameOfReference.WorldTransformChanged += value;
			remove => _frameOfReference.WorldTransformChanged -= value;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Scene presence follows the wrapped frame, so the wrapper reports leaving the scene when
		/// the wrapped frame does.
		/// </summary>
		bool IFrameOfReference.ExistsInScene(SceneRoot scene) => _frameOfReference.ExistsInScene(scene);

		bool IFrameOfReference.ShouldCancel(BaseViewController viewController) => false;

		public Vector2 TransformPointToWorld(Vector2 point) => _frameOfReference.TransformPointToWorld(point);

		public Vector2 TransformPointFromWorld(Vector2 point) => _frameOfReference.TransformPointFromWorld(point);

		public Vector2 TransformOffsetToWorld(Vector2 offset) => _frameOfReference.TransformOffsetToWorld(offset);

		public Vector2 TransformOffsetFromWorld(Vector2 offset) => _frameOfReference.TransformOffsetFromWorld(offset);

		public Vector2 GetVelocityAtWorldPoint(Vector2 point) => _frameOfReference.GetVelocityAtWorldPoint(point);

		/// <summary>
		/// The generic overloads keep struct shapes as T; the IShape overloads serve callers that
		/// hold only the interface.
		/// </summary>
		public T TransformShapeToWorld<T>(T shape) where T : struct, IShape =>
			_frameOfReference.TransformShapeToWorld(shape);
		public IShape TransformShapeToWorld(IShape shape) => _frameOfReference.TransformShapeToWorld(shape);

		public T TransformShapeFromWorld<T>(T shape) where T : struct, IShape =>
			_frameOfReference.TransformShapeFromWorld(shape);
		public IShape TransformShapeFromWorld(IShape shape) => _frameOfReference.TransformShapeFromWorld(shape);

		public float TransformScaleToWorld(float scale) =>
			_frameOfReference.TransformScaleToWorld(scale);
		public float TransformScaleFromWorld(float scale) =>
			_frameOfReference.TransformScaleFromWorld(scale);

		#endregion

		#region Properties

		public Direction Rotation => _frameOfReference.Rotation;
		
		bool IFrameOfReference.IsSignificant => true;
		bool IFrameOfReference.AllowZoomAtCursor => true;
		/// <summary>
		/// Returns the wrapper, not the wrapped frame's own choice, so selection rectangles are
		/// built in this frame.
		/// </summary>
		IFrameOfReference IFrameOfReference.SelectionRectFrameOfReference => this;
		
		#endregion
	}
}
