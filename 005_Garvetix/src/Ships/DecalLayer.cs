/*
 * Two ship decal layers, valued 0 and 1.
 */
namespace Garvetix.Ships;

internal enum DecalLayer : int
{
	Decals1	 = 0, Decals2 = 1
}
