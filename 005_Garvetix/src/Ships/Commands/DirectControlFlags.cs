/*
 * Byte flags for direct ship control; RotateEither is 12, both rotations together.
 */
namespace Garvetix.Ships.Commands;

[System.Flags]
public enum DirectControlFlags : byte
{
	Forward = 1, Reverse = 2, RotateLeft = 4, RotateRight = 8, StrafeLeft = 16, StrafeRight = 32, AutoBreak = 64,
	RotateEither = RotateLeft | RotateRight
}
