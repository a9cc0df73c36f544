/*
 * Builds the camera's node hierarchy and saves or restores its view. The outer node carries the
 * view controller, which moves, scales and rotates it. A child node holds the camera and the
 * screen-shake controller, so both inherit the transform that the view controller drives. Writing
 * and reading store location, uniform scale and the controller's default rotation under fixed
 * keys.
 */
using System;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization.Generic;
using Halfling.Serialization;

namespace Garvetix.Game.Cameras
{
	class CameraNode : Node
	{
		public Camera Camera { get; private set; }
		public ViewController ViewController { get; private set; }
		public ScreenShakeController ScreenShakeController { get; private set; }

		public CameraNode(GameRoot gameRoot)
			: base("Camera")
		{
			if (gameRoot == null)
				throw new ArgumentNullException(nameof(gameRoot));

			Node screenShakeJoint = new Node("Screen Shake");
			screenShakeJoint.Parent = this;

			Camera = new Camera();
			screenShakeJoint.Components.Add(Camera);

			ScreenShakeController = new ScreenShakeController();
			screenShakeJoint.Components.Add(ScreenShakeController);

			ViewController = new ViewController(gameRoot);
			Components.Add(ViewController);

			UniformScale = GameApp.Rules.Game.Camera.DefaultScale;
		}

		public void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));

			writer.Write("Location", Location);
			writer.Write("Scale", UniformScale);
			writer.Write("Rotation", ViewController.DefaultRotation);
		}

		public void ReadFrom(GenericSerialReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));

			Location = reader.ReadOptional("Location", Vector2D.Zero);
			// A missing scale reads back as the default camera scale.
			UniformScale = reader.ReadOptional<float>("Scale", GameApp.Rules.Game.Camera.DefaultScale);
			ViewController.DefaultRotation = reader.ReadOptional("Rotation", Direction.Zero);
			// Copying the default into the live rotation shows the loaded view at once. Without
			// it, the controller would ease toward that rotation over later frames.
			Rotation = ViewController.DefaultRotation;
		}
	}
}
