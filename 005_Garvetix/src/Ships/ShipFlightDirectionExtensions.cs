using System;
using Halfling.Geometry;

namespace Garvetix.Ships;

internal static class ShipFlightDirectionExtensions
{
	/// <summary>
	/// The direction <paramref name="flightDirection"/> names, in the ship's own space (as
	/// <see cref="Ship.FlightDirection"/> gives it for its confirmed flight direction).
	/// </summary>
	public static Direction ToDirection(this ShipFlightDirection flightDirection) => flightDirection switch
	{
		ShipFlightDirection.UpLeft => Direction.UpLeft,
		ShipFlightDirection.Up => Direction.Up,
		ShipFlightDirection.UpRight => Direction.UpRight,
		ShipFlightDirection.Right => Direction.Right,
		ShipFlightDirection.DownRight => Direction.DownRight,
		ShipFlightDirection.Down => Direction.Down,
		ShipFlightDirection.DownLeft => Direction.DownLeft,
		ShipFlightDirection.Left => Direction.Left,
		_ => throw new ArgumentOutOfRangeException(nameof(flightDirection)),
	};
}
