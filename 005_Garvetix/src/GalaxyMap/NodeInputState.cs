/*
 * Three input states of a galaxy-map node, normal, highlighted or pressed, valued 0 to 2.
 */
namespace Garvetix.GalaxyMap;

internal enum NodeInputState : int
{
	Normal = 0, Highlighted = 1, Pressed = 2
}
