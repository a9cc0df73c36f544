/*
 * Shakes the camera by offsetting and turning its node from Perlin noise, scaled by the summed
 * amounts of the registered shakers. Update puts the node's location back to zero. Input sets a
 * fresh offset and rotation, but only while the screen-shake setting is on.
 */
using Halfling.Generation;
using Halfling.Geometry;
using Halfling.Audio;
using Halfling.Scene2D;
using System;
using System.Collections.Generic;
using Halfling.Threading;
using Garvetix.Simulation.Cameras;
using static Halfling.Mathx;
using System.Linq;

namespace Garvetix.Simulation.Cameras
{
	internal class ScreenShakeController : SceneComponent
	{
		#region Fields

		private readonly CameraRules _rules;

		private readonly List<IScreenShaker> _screenShakers = new List<IScreenShaker>();

		#endregion

		#region Constructors

		public ScreenShakeController(CameraRules rules)
		{
			if (rules == null) throw new ArgumentNullException(nameof(rules));

			_rules = rules;

			InputBucket = 2;
			UpdateBucket = 9;
		}

		#endregion

		#region Methods

		/// <summary>
		/// The list allows duplicates, and a shaker added twice counts twice in the sum; Remove
		/// drops only one entry.
		/// </summary>
		public void AddScreenShaker(IScreenShaker screenShaker)
		{
			if (screenShaker == null) throw new ArgumentNullException(nameof(screenShaker));

			_screenShakers.Add(screenShaker);
		}

		public void RemoveScreenShaker(IScreenShaker screenShaker)
		{
			if (screenShaker == null) throw new ArgumentNullException(nameof(screenShaker));

			_screenShakers.Remove(screenShaker);
		}

		protected override void Update(SceneRoot root)
		{
			Node.Location = Vector2.Zero;
		}

		protected override void Input(Vector2 worldMouseLoc, SceneViewport viewport, SceneRoot root)
		{
			if (!Settings.ScreenShake) return;

			// While the clock's delta time is zero, the desired shake is zero, so the noise is
			// scaled to nothing. A sum of 1.5 is clamped to 1 before the exponent.
			float desiredShake =
				root.Clock.DeltaTime > 0f ? _screenShakers.Sum(ss => ss.ScreenShakeAmount) : 0f;
			float actualShake = Halfling.Mathx.Pow(Min(desiredShake, 1f), _rules.ScreenShakeExponent);
			// The amount is divided by the parent node's uniform scale. For example, a raw amount
			// of 10 under a parent scale of 2 gives a local offset of 5.
			float linearAmount = actualShake * _rules.LinearShakeAmount / Node.Parent!.UniformScale;
			// Noise channels 1, 2 and 3, sampled at the same clock time, drive x, y and rotation.
			Node.Location = new Vector2(
				_rules.ShakePerlinNoise.GetValue((float)root.Clock.Time, 1) * linearAmount,
				_rules.ShakePerlinNoise.GetValue((float)root.Clock.Time, 2) * linearAmount);
			Angle angularAmount = actualShake * _rules.AngularShakeAmount / Node.Parent!.UniformScale;
			Node.Rotation = (Direction)(_rules.ShakePerlinNoise.GetValue((float)root.Clock.Time, 3) * angularAmount);
		}

		#endregion
	}
}
