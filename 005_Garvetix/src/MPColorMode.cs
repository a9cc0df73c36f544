/*
 * Three multiplayer color options, numbered 0 to 2 in declaration order.
 */
namespace Garvetix
{
	enum MPColorMode
	{
		RandomPerPlayer,
		FriendAndFoe,
		Original,
	}
}
