/*
 * A camera focus target pinned to one point, stored in the coordinates of an optional frame of
 * reference. When given a view controller, it follows that controller's frame changes and
 * re-expresses its point in the new frame, so its world position stays put.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Input;
using Halfling.Scene2D;
using Halfling.Events;
using static Halfling.Mathx;

namespace Garvetix.Simulation.Cameras
{
	internal class FixedPointFocusTarget : IFocusTarget
	{
		#region Constructors

		public FixedPointFocusTarget(Vector2 location, IFrameOfReference frameOfReference = null,
			BaseViewController viewController = null)
		{
			Location = location;
			FrameOfReference = frameOfReference;

			if (viewController != null)
				viewController.FrameOfReferenceChanged += OnFrameOfReferenceChanged;
		}

		#endregion

		#region Methods

		bool IFocusTarget.ExistsInScene(SceneRoot scene) => true;

		private void OnFrameOfReferenceChanged(object sender, ValueChangedEventArgs<IFrameOfReference> e)
		{
			// The point goes old frame to world, then world to new frame. A null frame on either
			// side means the point is already in world coordinates.
			Vector2 oldWorldCenter = e.OldValue?.TransformPointToWorld(Location) ?? Location;
			Location = e.NewValue?.TransformPointFromWorld(oldWorldCenter) ?? oldWorldCenter;
			FrameOfReference = e.NewValue;
		}

		#endregion

		#region Properties

		public Vector2 Location { get; private set; }
		public IFrameOfReference FrameOfReference { get; private set; }
		public Vector2 WorldCenter => FrameOfReference?.TransformPointToWorld(Location) ?? Location;
		/// <summary>
		/// Without a frame the target is still; with one, it moves at the frame's velocity at its
		/// world center.
		/// </summary>
		public Vector2 WorldVelocity => FrameOfReference?.GetVelocityAtWorldPoint(WorldCenter) ?? Vector2.Zero;
		bool IFocusTarget.IsSignificant => true;
		
		#endregion
	}
}
