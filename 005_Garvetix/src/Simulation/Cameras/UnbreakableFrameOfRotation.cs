/*
 * Wraps another frame of rotation and forwards its world rotation, zero rotation, scene presence
 * and rotation-changed event. It always reports itself as significant and answers false to
 * ShouldCancel.
 */
using Halfling.Scene2D;
using Halfling.Geometry;
using System;
using Garvetix.Simulation;
using Garvetix.Ships;

namespace Garvetix.Simulation.Cameras
{
	internal class UnbreakableFrameOfRotation : IFrameOfRotation
	{
		#region Fields

		private readonly IFrameOfRotation _frameOfRotation;

		#endregion

		#region Constructors

		public UnbreakableFrameOfRotation(IFrameOfRotation frameOfRotation)
		{
			// Rejecting null here lets the forwarding members use the wrapped frame without
			// checks.
			if (frameOfRotation == null) throw new ArgumentNullException(nameof(frameOfRotation));

			_frameOfRotation = frameOfRotation;
		}

		#endregion

		#region Events

		public event EventHandler<EventArgs> WorldRotationChanged
		{
			// Handlers live on the wrapped frame's event, so removing through the wrapper undoes
			// adding through it.
			add => _frameOfRotation.WorldRotationChanged += value;
			remove => _frameOfRotation.WorldRotationChanged -= value;
		}

		#endregion

		#region Methods

		bool IFrameOfRotation.ExistsInScene(SceneRoot scene) => _frameOfRotation.ExistsInScene(scene);

		bool IFrameOfRotation.ShouldCancel(BaseViewController viewController) => false;

		#endregion

		#region Properties

		public Direction WorldRotation => _frameOfRotation.WorldRotation;

		public Direction FRZeroRotation => _frameOfRotation.FRZeroRotation;

		bool IFrameOfRotation.IsSignificant => true;

		#endregion
	}
}
