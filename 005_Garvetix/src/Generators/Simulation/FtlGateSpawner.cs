/*
 * A doodad spawner, serialized under the type name "FtlGates", that spawns as many objects as the
 * simulation's map node has connections.
 */
using System.Collections.Generic;
using Garvetix.Simulation;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Simulation
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "FtlGates")]
	[TrackMultipleReferences]
	[ReflectivePortableHashing(Explicit = true)]
	internal class FtlGateSpawner : DoodadSpawner
	{
		[GenericConstructor]
		protected FtlGateSpawner(GenericSerialReader reader, ProgressTracker pt) : base(reader, pt)
		{
		}

		protected override int GetCount(SimRoot sim, Rand rand, List<SimSpawner.SpawnedObject> parentTree, float areaRadius)
		{
			// A node with three connections yields a count of three, and one with none yields
			// zero; rand, parentTree and areaRadius are ignored.
			return sim.MapNode.Connections.Count;
		}
	}
}
