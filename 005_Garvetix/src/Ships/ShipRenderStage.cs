/*
 * Ship render stages, from Lowest at 0 to Indicators at 3.
 */
using Garvetix.Ships.Parts;

namespace Garvetix.Ships;

internal enum ShipRenderStage : int
{
	Lowest = 0, Lower = 1, Upper = 2, Indicators = 3
}
