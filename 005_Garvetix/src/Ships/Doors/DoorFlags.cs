/*
 * Combinable door state bits; each value is a distinct power of two.
 */
using System;

namespace Garvetix.Ships.Doors
{
	[Flags]
	internal enum DoorFlags
	{
		None = 0x0,
		BuiltByPlayer = 0x1,
		UnderConstruction = 0x2,
		ConvertingToUnderConstruction = 0x4
	}
}
