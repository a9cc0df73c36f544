/*
 * Builds the camera's scene node. A child "Screen Shake" node holds the SceneCamera and the
 * ScreenShakeController, while the ViewController sits on this node. The node is also its own
 * frame of rotation, forwarding its world-transform event. WriteTo and ReadFrom save and restore
 * location, zoom and rotation.
 */
using Halfling.Generation;
using Halfling.Geometry;
using System;
using Halfling.Logging;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using static Halfling.Mathx;

namespace Garvetix.Simulation.Cameras
{
	internal class CameraNode : SceneNode, IFrameOfRotation
	{
		#region Constructors

		public CameraNode(SimRoot sim) : base("Camera")
		{
			if (sim == null) throw new ArgumentNullException(nameof(sim));

			// Shake moves and turns only this child node, so the location the view controller
			// drives on the parent is never touched by shake.
			SceneNode cameraNode = new SceneNode("Screen Shake");
			cameraNode.Parent = this;
			Camera = new SceneCamera();
			cameraNode.Components.Add(Camera);

			ScreenShakeController = new ScreenShakeController(sim.Rules.Camera);
			cameraNode.Components.Add(ScreenShakeController);

			ViewController = new ViewController(sim, sim.Rules.Camera);
			Components.Add(ViewController);

			// The target zoom is set to the same value so the controller has nothing to ease
			// toward at start.
			UniformScale = GameApp.Rules.Simulation.Camera.DefaultScale;
			ViewController.FRTargetZoomScale = UniformScale;

			// Checked on every world-transform change: a NaN in the world or local location is
			// logged together with the controller's frame location and then thrown. The throw
			// happens at the first change that produced the NaN.
			WorldTransformChanged += (a, b) =>
			{
				Vector2 worldLocation = WorldLocation;
				Vector2 location = Location;

				if (float.IsNaN(worldLocation.X)
					|| float.IsNaN(worldLocation.Y)
					|| float.IsNaN(location.X) || float.IsNaN(location.Y))
				{
					Logger.Log("FRLocation: " + ViewController.FRLocation.ToString());
					Logger.Log("World Location: " + worldLocation.ToString());
					Logger.Log("Local location: " + location.ToString());

					throw new Exception("Camera location is NaN.");
				}
			};
		}

		#endregion

		#region Methods

		#region Public Methods

		public void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null) throw new ArgumentNullException(nameof(writer));

			writer.WriteToPath("Location", Location);
			writer.WriteToPath("Scale", ViewController.FRZoomScale);
			// The view controller's rotation is saved only while it has no frame of rotation;
			// otherwise Direction.Zero is written.
			writer.WriteToPath("Rotation",
				ViewController.FrameOfRotation == null ? ViewController.FRRotation : Direction.Zero);
		}

		public void ReadFrom(GenericSerialReader reader)
		{
			if (reader == null) throw new ArgumentNullException(nameof(reader));

			Location = reader.ReadOptionalFromPath<Vector2>("Location", Vector2.Zero);
			// A missing "Scale" gives the default camera scale; the zoom is set as is, without
			// clamping to MinScale or MaxScale.
			ViewController.FRZoomScale = reader.ReadOptionalFromPath<float>("Scale", GameApp.Rules.Simulation.Camera.DefaultScale);
			// Each target is set equal to the value just read, so after loading the camera does
			// not ease back toward a stale zoom or rotation.
			ViewController.FRTargetZoomScale = ViewController.FRZoomScale;
			ViewController.FRRotation = reader.ReadOptionalFromPath<Direction>("Rotation", Direction.Zero);
			ViewController.FRTargetRotation = ViewController.FRRotation;
		}

		#endregion

		#region IFrameOfRotation Methods

		event EventHandler<EventArgs> IFrameOfRotation.WorldRotationChanged
		{
			add => WorldTransformChanged += value;
			remove => WorldTransformChanged -= value;
		}

		bool IFrameOfRotation.IsSignificant => true;

		/// <summary>
		/// The node counts as present only while its scene root is the given scene.
		/// </summary>
		bool IFrameOfRotation.ExistsInScene(SceneRoot scene) => Root == scene;

		/// <summary>
		/// Always false, whatever the view controller's state.
		/// </summary>
		bool IFrameOfRotation.ShouldCancel(BaseViewController viewController) => false;

		#endregion

		#endregion

		#region Properties

		public SceneCamera Camera { get; }

		public ViewController ViewController { get; }
		public ScreenShakeController ScreenShakeController { get; }

		Direction IFrameOfRotation.WorldRotation => WorldRotation;

		Direction IFrameOfRotation.FRZeroRotation => Direction.Zero;

		#endregion
	}
}
