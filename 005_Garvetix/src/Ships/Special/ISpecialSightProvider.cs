namespace Garvetix.Ships.Special
{

/// <summary>
/// Interface implemented by <see cref="IShipComponent"/> and <see cref="SpecialShipComponent"/> if they need to interact with
/// <see cref="SightAndRadarSimulation"/> or grant additional visibility for MiniMap.
/// </summary>
interface ISpecialSightProvider
{
	/// <summary> If true, gives sight to the <paramref name="team"/>. If false, indicates that the ship is emitting some kind of
	/// jamming signal that will prevent the team from seeing the ship. Null indicates no special requirements. </summary>
	bool? IsWithinSightOf(int team) => null;

	/// <summary> If true, gives radar coverage to the <paramref name="team"/>. If false, indicates that the ship is emitting some
	/// kind of jamming signal that will prevent the team from getting radar coverage from the ship. Null indicates no special
	/// requirements. </summary>
	bool? IsWithinRadarOf(int team) => null;

	/// <summary> If true, grants the ship sight to the <paramref name="team"/>, even if the ship is not able to see the team. If
	/// false, indicates that the ship is emitting some kind of jamming signal that will hamper the team from seeing around it.
	/// Null indicates no special requirements. </summary>
	bool? GivesSightFor(int team) => null;

	/// <summary> If true, allows the player to see into the interior of the ship, even if the player doesn't have sight over it.
	/// Null indicates no special requirements. </summary>
	bool? ShowInterior() => null;
}
}
