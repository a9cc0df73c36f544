/*
 * Compile-time game limits: player count, ship name, description and folder lengths, control-group
 * counts, formation order bounds 1 to 5, priority and role caps. Because these are const fields,
 * each value is fixed at compile time in the code that reads it.
 */
using System.Diagnostics.CodeAnalysis;

namespace Garvetix;

[SuppressMessage("ReSharper", "InconsistentNaming")]
internal static class GameConfig
{
	public const int MaxPlayers = 8;

	public const int MaxShipNameLength             = 32;
	public const int MaxShipDescriptionLength      = 1000;
	public const int MaxShipFolderNameLength       = 32;
	public const int MaxShipControlGroups          = 10;
	public const int MaxPartControlGroups          = 10;
	public const int MinFormationOrder             = 1;
	public const int MaxFormationOrder             = 5;
	public const int MaxPriority                   = 10;
	public const int MaxRoles                      = 20;
}
