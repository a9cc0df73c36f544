using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Localization;
using Garvetix.Modes.Career;
using Garvetix.Modes.Career.Map;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using System.Runtime;
using Garvetix.Modes.Career.Missions;

namespace Garvetix.Generators.Simulation;

/// <summary>Defines properties for a "spawner" that is responsible for placing a particular thing in the simulation.</summary>
[ReflectiveSerialization(Explicit = true), SerialBaseType(Explicit = true, ValueFieldName = ""), ReflectivePortableHashing(Explicit = true), TrackMultipleReferences]
abstract class SimSpawner
{
	/// <summary>
	/// When null, the spawner always runs; Generate calls it unless CheckConditions returns false.
	/// </summary>
	[Serialize(Optional = true), PortableHash] public SpawnConditions Conditions;

	/// <summary>
	/// Relative chance of this spawner being picked when a caller chooses among several; 1 is the
	/// neutral weight.
	/// </summary>
	[Serialize(Optional = true), PortableHash] public float RandomWeight = 1;

	/// <summary>Internal class defining some conditions for whether or not it's ever valid for this spawner to generate anything.</summary>
	[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
	public class SpawnConditions
	{
		/// <summary>Allow spawning only in the chosen sector types; or leave unconfigured to allow anywhere.</summary>
		[Serialize(Optional = true), PortableHash]
		public HashSet<ID<SectorTypeRules>> OnlySectorTypes = null;
		/// <summary>Exclude spawning in the chosen sector types; or leave unconfigured to allow anywhere.</summary>
		[Serialize(Optional = true), PortableHash]
		public HashSet<ID<SectorTypeRules>> ExcludeSectorTypes = null;

		/// <summary>Require the following spawn flags, or leave unconfigured.</summary>
		[Serialize(Optional = true), PortableHash]
		public HashSet<ID<SpawnFlag>> RequireSpawnFlags = null;
		/// <summary>Prohibit the following spawn flags, or leave unconfigured.</summary>
		[Serialize(Optional = true), PortableHash]
		public HashSet<ID<SpawnFlag>> ProhibitSpawnFlags = null;

        /// <summary>Only causes this spawner to generate content if the sim node is/isn't an entry node; or leave unconfigured to generate content regardless.</summary>
        [Serialize(Optional = true), PortableHash]
        public bool? IsInitNode = null;
        /// <summary>Only causes this spawner to generate content if the parent index is within the specified bounds; or leave unconfigured to generate content regardless.</summary>
        [Serialize(Optional = true), PortableHash]
        public Range<int>? ParentIndex = null;
		/// <summary>Only causes this spawner to generate content if the tier of this node is at least the given minimum; or leave unconfigured to generate content regardless.</summary>
		[Serialize(Optional = true), PortableHash]
		public int? MinNodeTier = null;
        /// <summary>Only causes this spawner to generate content if the tier of this node is at most the given maximum; or leave unconfigured to generate content regardless.</summary>
        [Serialize(Optional = true), PortableHash]
        public int? MaxNodeTier = null;
        /// <summary>Only causes this spawner to generate content if the tier of its destination parent field is at least the given minimum; or leave unconfigured to generate content regardless.</summary>
        [Serialize(Optional = true), PortableHash]
        public int? MinParentFieldTier = null;
        /// <summary>Only causes this spawner to generate content if the tier of its destination parent field is at most the given maximum; or leave unconfigured to generate content regardless.</summary>
        [Serialize(Optional = true), PortableHash]
        public int? MaxParentFieldTier = null;

        /// <summary>
        /// Compared with the player's fame only in career games; the default 0 passes unless fame
        /// is negative.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public float RequiredFame = 0f;

        /// <returns>Whether, in the given simulation environment, it's even possible that this spawner might create anything.</returns>
		public bool CheckConditions(SimRoot sim, int parentIndex, Vector2 parentLoc, HashSet<ID<SpawnFlag>> spawnFlags)
		{
			// Sector type checks apply only in career sims; in any other mode both lists are
			// ignored.
			if(OnlySectorTypes != null && sim.Mode is CareerSimModeManager csmm && !OnlySectorTypes.Contains(csmm.SectorType.ID))
				return false;
			if(ExcludeSectorTypes != null && sim.Mode is CareerSimModeManager csmm2 && ExcludeSectorTypes.Contains(csmm2.SectorType.ID))
				return false;

			// A null spawnFlags set holds no flags, so any required flag fails the check.
			if(RequireSpawnFlags != null)
				foreach(ID<SpawnFlag> flag in RequireSpawnFlags)
					if(spawnFlags?.Contains(flag) != true)
						return false;

			// A null spawnFlags set holds no flags, so prohibited flags never block.
			if(ProhibitSpawnFlags != null)
				foreach(ID<SpawnFlag> flag in ProhibitSpawnFlags)
					if(spawnFlags?.Contains(flag) == true)
						return false;

            // The entry-node check is skipped outside career games, so IsInitNode has no effect
            // there.
            if(IsInitNode is bool isInitNode && sim.Game.Mode is CareerGameModeManager gmm2) {
                var mapNodeData = gmm2.GetMapNodeData(sim.MapNode);
                if(isInitNode != mapNodeData.IsInitNode) return false;
            }

			// Both bounds are inclusive: a range of 0..2 accepts parent indices 0, 1 and 2.
			if(ParentIndex is Range<int> parentIndexRange && (parentIndex < parentIndexRange.Min || parentIndex > parentIndexRange.Max))
				return false;
			
            // The node passes if any part of its tier range reaches the minimum. A node with tiers
            // 2..4 passes a minimum of 4 and fails a minimum of 5. A node with no tier range
            // always passes.
            if(MinNodeTier is int minNodeTier && sim.Game.Mode is CareerGameModeManager gmm3) {
                var mapNodeData = gmm3.GetMapNodeData(sim.MapNode);
                if(mapNodeData.TierRange is Range<int> tierRange && tierRange.Max < minNodeTier) return false;
            }
            // Mirrors the minimum check: a node with tiers 2..4 passes a maximum of 2 and fails a
            // maximum of 1.
            if(MaxNodeTier is int maxNodeTier && sim.Game.Mode is CareerGameModeManager gmm4) {
                var mapNodeData = gmm4.GetMapNodeData(sim.MapNode);
                if(mapNodeData.TierRange is Range<int> tierRange && tierRange.Min > maxNodeTier) return false;
            }

			// Unlike the node checks, this samples one tier value at the parent's location, not a
			// range.
			if(MinParentFieldTier is int minParentTier && sim.Mode is CareerSimModeManager csmm3) {
				var tier = csmm3.TierFields.GetTier(parentLoc);
				if(tier < minParentTier)
                    return false;
			}

			if(MaxParentFieldTier is int maxParentTier && sim.Mode is CareerSimModeManager csmm4) {
				var tier = csmm4.TierFields.GetTier(parentLoc);
				if(tier > maxParentTier)
                    return false;
			}

            // Outside career games fame is not checked.
            var reqFame = RequiredFame;
            if(sim.Game.Mode is CareerGameModeManager gmm5 && gmm5.PlayerFame < reqFame)
                return false;

			return true;
		}
	}

	/// <summary>
	/// Private constructor so the type cannot be instantiated; it only serves as the key type for
	/// ID&lt;SpawnFlag&gt;.
	/// </summary>
	public class SpawnFlag { private SpawnFlag() { } }

	/// <summary>A single object placed in the simulation by a spawner.</summary>
	public class SpawnedObject
	{
		public readonly Circle Location;
		public readonly ObjectID? UniqueID;
		public readonly Ship? Ship;
		public readonly StasisSpawner? StasisSpawner;
		public readonly uint? BatchNum, FleetNum;
		public readonly int? PlayerIndex;
		/// <summary>
		/// The doodad spawned, when the object is one (a point of interest, a ship plugin ...).
		/// </summary>
		public global::Garvetix.Simulation.Doodads.Doodad? Doodad { get; init; }
		/// <summary>
		/// Searched on each read: the first faction whose civilian or military player index matches
		/// wins. Null when there is no player index or no faction matches.
		/// </summary>
		public ID<FactionRules>? Faction {
			get {
				if(PlayerIndex is not int index) return null;
				foreach(var faction in GameApp.Rules.Factions) {
					if(index == faction.CivilianPlayerIndex || index == faction.MilitaryPlayerIndex) return faction.ID;
				}
				return null;
			}
		}

		/// <summary>
		/// Marks a bare point, such as the root location, as a circle of radius 0.
		/// </summary>
		public SpawnedObject(Vector2 loc) : this(new Circle(loc, 0f)) { }
		/// <summary>
		/// Location, ID and player index are taken from the ship when this is built; later changes
		/// to the ship do not update them.
		/// </summary>
		public SpawnedObject(Ship ship, uint? batchNum, uint? fleetNum) : this(
			ship.DetWorldBoundingCircle, ship.UniqueID, null, batchNum, fleetNum, ship.Metadata.PlayerIndex
		){ Ship = ship; }
		public SpawnedObject(Circle loc, ObjectID? id = null, StasisSpawner? stasisSpawner = null, uint? batchNum = null, uint? fleetNum = null, int? playerIndex = null) {
			Location = loc;
			UniqueID = id;
			StasisSpawner = stasisSpawner;
			BatchNum = batchNum;
			FleetNum = fleetNum;
			PlayerIndex = playerIndex;
		}
	}

	/// <summary>
	/// Performs the actual placement. Conditions have already been checked by the caller before
	/// this runs.
	/// </summary>
	protected abstract void DoSpawn(
		SimRoot sim
		,Rand rand
		,List<SpawnedObject> parentTree /// Parent or ancestor spawned objects, deepest/most recent is last.
		,ref uint nextBatchNum
		,ref uint nextFleetNum
		,bool loadInstantly
		,List<SpawnedObject> cousins /// Items spawned in any previous instance of the same parent
		,SpawnedObjectCollection spawnedObjects
		,HashSet<ID<SpawnFlag>> spawnFlags
        ,float areaRadius
	);
	
	/// <summary>
	/// Public entry point; subclasses customise DoSpawn rather than this method.
	/// </summary>
	public void Spawn(
		SimRoot sim
		,Rand rand
		,List<SpawnedObject> parentTree /// Parent or ancestor spawned objects, deepest/most recent is last.
		,int parentIndex
		,ref uint nextBatchNum
		,ref uint nextFleetNum
		,bool loadInstantly
		,List<SpawnedObject> cousins /// Items spawned in any previous instance of the same parent
		,SpawnedObjectCollection spawnedObjects
		,HashSet<ID<SpawnFlag>> spawnFlags
        ,float areaRadius
	) {
		// An empty parent tree falls back to the origin.
		var loc = parentTree.Count > 0 ? parentTree[^1].Location.Center : Vector2.Zero;
    	DoSpawn(sim, rand, parentTree, ref nextBatchNum, ref nextFleetNum, loadInstantly, cousins, spawnedObjects, spawnFlags, areaRadius);
	}
}
