/*
 * Mirror axes as bit flags; Both is 3, Vertical and Horizontal together.
 */
namespace Garvetix;

[System.Flags]
internal enum MirrorAxis : int
{
	Vertical = 1, Horizontal = 2, Both = Vertical | Horizontal
}
