namespace Garvetix.Game.Multiplayer.MPInputs;

/// <summary>
/// Flags; combine them to request several ship updates in one input.
/// </summary>
[System.Flags]
internal enum UpdateShipFlags
{
	Build = 1, Repair = 2, DestroyBlocking = 4, ClearDestroyed = 8,
	/// <summary>Marks a build update that the player made by hand to hire or fire crew.</summary>
	ManualCrewUpdate = 16
}
