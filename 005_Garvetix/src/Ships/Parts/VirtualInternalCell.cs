/*
 * Pairs an external cell coordinate with an internal cell coordinate.
 */
using Halfling.Geometry;

namespace Garvetix.Ships.Parts;

internal struct VirtualInternalCell
{
	public IntVector2 ExternalCell;
	public IntVector2 InternalCell;
}
