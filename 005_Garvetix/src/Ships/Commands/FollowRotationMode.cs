/*
 * Frames a follow rotation can be relative to, valued 0 to 2.
 */
namespace Garvetix.Ships.Commands;

internal enum FollowRotationMode : int
{
	WorldRelative = 0, FollowAngleRelative = 1, TargetRotationRelative = 2
}
