/*
 * Build-point directions, given both as combinable flags, where All is 31 = 1+2+4+8+16, and as
 * plain indices 0 to 4.
 */
namespace Garvetix.Generators.Ships.Stages.Structural;

[System.Flags]
internal enum AllowedBuildPointDirections : int
{
	Center = 1, Left = 2, Right = 4, Up = 8, Down = 16, All = 31
}

internal enum BuildPointDirection : int
{
	Center = 0, Left = 1, Right = 2, Up = 3, Down = 4
}
