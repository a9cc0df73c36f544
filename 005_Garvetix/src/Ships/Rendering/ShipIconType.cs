/*
 * Selects which ship icon is drawn: an Indicator or a ShipsCard.
 */
namespace Garvetix.Ships.Rendering
{
	internal enum ShipIconType
	{
		Indicator,
		ShipsCard
	}
}
