/*
 * Type that cannot be instantiated and only gives ship tag IDs their own type.
 */
namespace Garvetix.Data;

sealed class BuiltinShipTag
{
	BuiltinShipTag() { }
}
