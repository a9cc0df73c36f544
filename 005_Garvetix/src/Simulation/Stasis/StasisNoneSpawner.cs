/*
 * A spawner whose Spawn does nothing; it keeps only a location and uses the imprecise spawn range.
 */
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Simulation.Stasis;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SerializedStasisCrew")]
internal class StasisNoneSpawner : StasisSpawner
{
	public override bool UsePreciseSpawnRange => false;

	public StasisNoneSpawner(Vector2 loc)
		: base(loc)
	{
	}

	public override void Spawn(SimRoot sim)
	{
	}
}
