/*
 * Defines serialized rules for a crew doodad that spawn one crew member into the simulation.
 * Optional fields can pin the name, appearance indices and allegiance. SpawnAt fills any unset
 * appearance index from random draws, builds the crew soul and its space body, links them, and
 * registers the body with the sim's crew.
 */
using Garvetix.Crew;
using Garvetix.Generators.Simulation;
using Garvetix.Modes.Creative.SelectionStates;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Collections.Generic;

namespace Garvetix.Simulation.Doodads
{
	/// <summary>
	/// Only members marked for serialization or hashing take part, and serialized data names this
	/// subtype "Crew".
	/// </summary>
	[ReflectivePortableHashing(Explicit=true)] [ReflectiveSerialization(Explicit=true)] [SerialDerivedType(TypeName="Crew")]
	class CrewDoodadRules : DoodadRules
	{
		[Serialize(Optional=true), PortableHash]
		public string Name;

		[Serialize(Optional=true), PortableHash]
		public int? BodyTypeIndex;

		[Serialize(Optional=true), PortableHash]
		public int? SkinColorIndex;

		[Serialize(Optional=true), PortableHash]
		public int? HairColorIndex;

		/// <summary>
		/// When unset, spawning passes -1 as the allegiance.
		/// </summary>
		[Serialize(Optional=true), PortableHash]
		public int? Allegiance;

		[GenericConstructor]
		public CrewDoodadRules(GenericSerialReader reader, ProgressTracker pt)
			: base(reader, pt)
		{
		}

		/// <summary>
		/// Crew doodads are never spawned into stasis, whatever the parameters.
		/// </summary>
		public override bool CanSpawnIntoStasis(DoodadParameters parameters)
		{
			return false;
		}

		public override SimObject SpawnAt(SimRoot sim, Vector2 loc, Direction rot, Rand rand, DoodadParameters parameters, SpawnedObjectCollection spawnedObjects, byte[] savedData, bool loadInstantly, Game.ObjectID id = default(Game.ObjectID), float scaleFactor = 1.0f, HashSet<Data.ID<SimObjectSpawner>> tags = null)
		{
			// These three draws, in this fixed order, feed the appearance seed where the rules set no
			// index. Changing their count or order changes every crew member's look and shifts any
			// later draws from the same rand.
			uint bits = rand.UInt32();
			uint bits2 = rand.UInt32();
			uint bits3 = rand.UInt32();
			// Each unset index falls back to its draw, so with every index set the three draws are
			// still consumed but unused.
			uint hash = CrewSoul.CreateAppearanceSeed((uint?)BodyTypeIndex ?? bits, (uint?)SkinColorIndex ?? bits2, (uint?)HairColorIndex ?? bits3);
			CrewSoul crewSoul = new CrewSoul(Name, hash, 0, Allegiance.GetValueOrDefault(-1));
			SpaceCrew spaceCrew = new SpaceCrew(crewSoul, loc, rot, id);
			// This links the soul back to its body, so the two refer to each other.
			crewSoul.Form = spaceCrew;
			sim.Crew.AddSpaceCrew(spaceCrew, true);
			return spaceCrew;
		}

		public override Game.Gui.ISelectionState CreateSpawnerSelectionState(Game.GameRoot game)
		{
			// Placing this doodad uses a crew-specific selection state.
			return new PlaceCrewDoodadState(game, this);
		}
	}
}
