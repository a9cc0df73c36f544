/*
 * Part rect kinds: normal is 0 and physical is 1.
 */
namespace Garvetix.Ships.Parts;

public enum PartRectType : int
{
	Normal = 0, Physical = 1
}
