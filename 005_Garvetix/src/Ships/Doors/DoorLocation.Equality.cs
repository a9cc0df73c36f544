using System;

namespace Garvetix.Ships.Doors
{
	partial struct DoorLocation
	{
		/// <summary>
		/// Two locations are the same door place when both the cell and the orientation match.
		/// </summary>
		public readonly bool Equals(DoorLocation other) => Cell == other.Cell && Orientation == other.Orientation;
	}
}
