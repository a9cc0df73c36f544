using Halfling.Serialization;

namespace Garvetix.Simulation.Doodads;

/// <summary>
/// Thrown while reading an object that cannot be made from the current game data (a doodad whose
/// rules are gone): the object should be read as null, and the rest of the load go on.
/// </summary>
internal class DeserializeAsNullException : DeserializeException
{
	public DeserializeAsNullException()
		: base("The object is read as null: the data it needs is missing.")
	{
	}
}
