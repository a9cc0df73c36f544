/*
 * Holds camera tuning values. Every field is marked, so each one is read by reflective
 * serialization. The shake fields drive ScreenShakeController.
 */
using Halfling.Graphics;
using Halfling.Serialization;
using static Halfling.Mathx;
using Halfling;
using Halfling.Scene2D;
using Halfling.Geometry;
using Halfling.Generation;
using Halfling.Audio;

namespace Garvetix.Simulation.Cameras
{
	[ReflectiveSerialization(Explicit = true)]
	internal class CameraRules
	{
		#region Fields

		[Serialize] public float PixelOrthographicFactor;

		/// <summary>
		/// MinScale and MaxScale bound the scale that CameraRules-based controllers clamp keyboard
		/// and wheel zoom to.
		/// </summary>
		[Serialize] public float DefaultScale;
		[Serialize] public float MinScale;
		[Serialize] public float MaxScale;
		[Serialize] public int MousePanBorderThickness;
		[Serialize] public float MouseWheelZoomSpeed;
		[Serialize] public float BorderClampPanSpeed;
		[Serialize] public float FollowFactor;
		[Serialize] public float AutoTrackRampTime;
		[Serialize] public float DirectControlOffsetFactor;
		[Serialize] public float DirectControlZoomFactor;
		[Serialize] public float DirectControlZoomDeadzone;
		[Serialize] public float DirectControlSmoothStrength;
		/// <summary>
		/// Shake is summed, clamped to 1, then raised to this exponent before scaling
		/// LinearShakeAmount and AngularShakeAmount. For example, exponent 2 turns a sum of 0.5
		/// into 0.25.
		/// </summary>
		[Serialize] public float ScreenShakeExponent;
		[Serialize] public float LinearShakeAmount;
		[Serialize] public Angle AngularShakeAmount;
		[Serialize] public PerlinNoise1D ShakePerlinNoise;
		[Serialize] public ISoundEffect ZoomClickSound;

		#endregion
	}
}
