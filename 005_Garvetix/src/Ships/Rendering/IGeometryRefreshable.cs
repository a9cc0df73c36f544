/*
 * Rebuilds geometry on request, given the ship making the call.
 */
namespace Garvetix.Ships.Rendering;

internal interface IGeometryRefreshable
{
    void RefreshGeometry(Ship callingShip);
}
