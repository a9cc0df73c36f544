using Halfling.Audio;
using Halfling.Serialization;

namespace Garvetix.Game.Cameras
{
	[ReflectiveSerializable(Explicit = true)]
	class CameraRules
	{
		/// <summary>
		/// When orthographic projection is active, set to <see cref="CosmoRules.PixelOrthographicFactor"/>.
		/// Otherwise, set to 1.
		/// </summary>
		[Serial] public float PixelOrthographicFactor;
		/// <summary>The camera scale when the game is started.</summary>
		[Serial] public float DefaultScale;
		/// <summary>
		/// MinScale and MaxScale clamp every keyboard and wheel zoom; MinScale should stay above
		/// zero.
		/// </summary>
		[Serial] public float MinScale;
		[Serial] public float MaxScale;
		/// <summary>When the cursor is this close to the game window's border, panning is activated.</summary>
		[Serial] public float MousePanBorderThickness;
		/// <summary>
		/// Also divides the zoom click volume, so it must not be zero.
		/// </summary>
		[Serial] public float MouseWheelZoomSpeed;
		/// <summary>The speed at which the camera pans when it is restricted to within the level borders.</summary>
		[Serial] public float BorderClampPanSpeed;
		/// <summary>Controls the speed of camera movement when trying to focus on a target.</summary>
		[Serial] public float FollowFactor;
		/// <summary>
		/// Played once as a looping sound at zero volume; input then changes only its speed and
		/// volume.
		/// </summary>
		[Serial] public ISoundEffect ZoomClickSound;
	}
}
