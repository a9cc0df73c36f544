/*
 * Turns spawner data into ships in the simulation. The constructor reads either a fixed weighted
 * ship list or selection criteria. DoSpawn asks PickSpawnShips for ship IDs, tags and factions,
 * then sets up each ship's allegiance, name, fame and AI. Each ship is either held in stasis
 * through a StasisShipSpawner or loaded into sim.Ships at once and given the same kind of stasis
 * spawner as a handler. One random UInt64 per ship seeds both the random health and the resource
 * loadout, so ResourcesMatchesInitialLoadout can replay the loadout later and check a ship against
 * it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Generators.Names;
using Garvetix.Modes.Career;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.ObjectText;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectText;
using Halfling.Pooling;


namespace Garvetix.Generators.Simulation;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Ships")]
[TrackMultipleReferences]
[ReflectivePortableHashing(Explicit = true)]
    internal partial class ShipSpawner:SimObjectSpawner{
        /// <summary>
        /// Ship(s) to spawn
        /// </summary>
        [PortableHash] public readonly List<ShipInfo> Ships;
        /// <summary>
        /// Criteria for randomly picking a ship to spawn
        /// </summary>
        [PortableHash] public readonly ShipCriteria Criteria;
        /// <summary>
        /// Who this ship is allied with
        /// </summary>
        [Serialize(Optional=true), PortableHash] public ShipAllegiance Allegiance = ShipAllegiance.Neutral;
        /// <summary>
        /// Optionally specify an AI module for every ship this spawner spawns.
        /// The first match found from the ship's tags will be used.
        /// If none of the ship's tags match the given tag,
        /// the AI for the empty tag will be used.
        /// If the empty tag has no AI either, the ship will have no AI other than the default VanillaAI
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public Dictionary<ID<BuiltinShipTag>, AIInfo> AIByTag;
        /// <summary>
        /// Optional special attribute to apply to all the spawned ships
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public SpawnedShipFeatures Features;
        /// <summary>
        /// If true, will save the ship physics state when tried into a wormhole so it reappears
        /// in the same position. If false, will spawn this fresh
        /// </summary>
        [Serialize(Optional = true), PortableHash] public bool RememberPhysicalState;
        /// <summary>
        /// On a per-ship basis: If "RememberPhysicalState" is true, will save the ship's
        /// resources and crew into the wormhole so the ship can be taken out with those
        /// resources and crew later.
        /// </summary>
        [Serialize(Optional = true), PortableHash] public bool RememberResourcesAndCrew;
        /// <summary>
        /// Optionally specify a name generator for this spawner,
        /// to be used instead of each ShipInfo's name generator.
        /// </summary>
        [Serialize(Optional = true)] public NameGenerator NameGenerator;
        /// <summary>
        /// When true, the spawned ship's resources and crew levels are set to max
        /// </summary>
        [Serialize(Optional = true), PortableHash] public bool InitToMax = true;
        /// <summary>
        /// When true and the ship has portable crew points, crew are spawned on the ship.
        /// </summary>
        [Serialize(Optional = true), PortableHash] public bool SpawnCrew = true;
        /// <summary>
        /// Max length of the ship's name. if the generated name is longer, it will be cut off
        /// </summary>
        [Serialize(Optional = true), PortableHash] public int MaxNameLength = int.MaxValue;
        /// <summary>
        /// Base fame given to every spawned ship
        /// </summary>
        [Serialize(Optional = true), PortableHash] public int Fame;
        /// <summary>
        /// Max fame. If the ship has a larger fame value than this, it will be clamped
        /// </summary>
        [Serialize(Optional = true), PortableHash] public int MaxFame = int.MaxValue;
        /// <summary>
        /// Randomizes fame based on the spawned ship's tier.
        /// Note the existance of the "Fame" member on this class 
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        [KeyValuePairNames(Key="Tier", Value="Fame")]
        public Dictionary<int, Range<int>> FamePerTier;
        /// <summary>
        /// Sets the max fame per tier (see also MaxFame)
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        [KeyValuePairNames(Key="Tier", Value="MaxFame")]
        public Dictionary<int, Range<int>> MaxFamePerTier;
        /// <summary>
        /// Fractions of each part's MaxHealth; SetRandomHealth rolls each part's health between
        /// them, and null leaves health untouched.
        /// </summary>
        [Serialize(Optional = true), PortableHash] public Range<float>? RandomHealthRange;
        /// <summary>
        /// Weighted rules that fill each resource tile without a confirmed preferred type; they are
        /// passed to both the live ship and its stasis spawner.
        /// </summary>
        [Serialize(Optional = true), PortableHash] public List<ResourceTypeLoadoutRules> ResourceLoadout;
        /// <summary>
        /// Added to every live ship through AddLabel and copied onto each stasis spawner.
        /// </summary>
        [Serialize(Optional = true), PortableHash] public List<string> Labels;
        /// <summary>
        /// Optional special command for the spawned ships. Bypasses any AI defined in the AI parameter.
        /// This will be used for any ships proceeding that don't match any tag
        /// </summary>
        [Serialize(Optional= true), PortableHash] public Dictionary<ID<BuiltinShipTag>, ShipCommand> InitialShipCommandByTag;

        /// <summary>
        /// Built in the constructor only when Ships is set, with each ShipInfo weighted by its
        /// ChanceWeight. When present, PickSpawnShips picks from it and ignores Criteria.
        /// </summary>
        private readonly FloatRouletteWheel<ShipInfo> _rouletteWheel;
        [ReflectiveSerialization(Explicit = true)]
        [ReflectivePortableHashing(Explicit = true)]
        public class ShipInfo
        {
	        /// <summary>
	        /// Key into GameApp.Rules.BuiltinShips; the picked ship's faction is looked up from
	        /// that entry, not set here.
	        /// </summary>
	        [Serialize, PortableHash] public ID<BuiltinShipRules> ShipID;
            /// <summary>
            /// Relative weight on the roulette wheel; entries of 1 and 3 give a 25% and 75% chance.
            /// </summary>
            [Serialize(Optional = true), PortableHash] public float ChanceWeight = 1f;

            [ObjectTextConstructor]
            public ShipInfo(ObjectTextSerializer s, IOTNode node) {
                // A bare field node is read as just the ship ID, so ChanceWeight keeps its default
                // of 1. Any other node is read reflectively and may set both fields.
                if (node is OTFieldNode fieldNode)
                    ShipID = s.Read<ID<BuiltinShipRules>>(fieldNode);
                else
                    s.ReflectiveRead(node, this);
            }
        }
        
        [ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
        public class ShipCriteria
        {
	        /// <summary>
	        /// Candidate factions. With UseLocalFactionWeights this list only filters which
	        /// factions can enter the local-strength roulette.
	        /// </summary>
	        [Serialize(Optional = true), PortableHash] public List<ID<FactionRules>> Factions;
            [Serialize(Optional = true), PortableHash] public bool UseLocalFactionWeights = false;
	        /// <summary>
	        /// Base tier range. With UseLocalTier or UseTierField it becomes an offset added to the
	        /// local tier.
	        /// </summary>
	        [Serialize(Optional = true), PortableHash] public Range<int>? Tier;
            [Serialize(Optional = true), PortableHash] public bool UseLocalTier = false;
            /// <summary>
            /// Spreads the ships of one spawn evenly over the tiers that have matching ships, using
            /// the spawn index rather than randomness.
            /// </summary>
            [Serialize(Optional = true), PortableHash] public bool UseEvenTierDistribution = false;
            [Serialize(Optional = true), PortableHash] public bool UseTierField = false;
            /// <summary>
            /// When no ship matches, the tier range grows by one on each side and the search is
            /// tried again.
            /// </summary>
            [Serialize(Optional = true), PortableHash] public bool AllowTierRangeExpansion = false;
            [Serialize(Optional = true), PortableHash] public Range<int>? Difficulty = null;
            [Serialize(Optional = true), PortableHash] public HashSet<ID<BuiltinShipTag>> Tags;
            /// <summary>
            /// Picks ships by a looping index built from index and wholeSpawnSeed instead of the
            /// Rand.
            /// </summary>
            [Serialize(Optional = true), PortableHash] public bool UseEvenShipTypeDistribution = false;
            /// <summary>
            /// If your FleetTierRemapTable has entry X pointing to Option A and B, with flavors {1,1,1,3}
            /// respectively, then fleets of tier X have a 25% chance at tier 1, and 75% at tier 3.
            /// </summary>
            [Serialize(Optional = true), PortableHash, KeyValuePairNames(Key="OriginalTier", Value="NewTiers")] 
            public Dictionary<int, int[][]> FleetTierRemapTable = null;
        }
        
        [ReflectiveSerialization(Explicit = true)]
        [ReflectivePortableHashing(Explicit = true)]
        public class ShipCommand {
	        [Serialize, PortableHash] public ShipCommandType Type;
            /// <summary>
            /// Passed to spawnedObjects.FindObject near the spawn location to choose the command
            /// target.
            /// </summary>
            [Serialize, PortableHash] public SpawnedObjectSearch TargetsTag;
	        [Serialize(Optional = true), PortableHash] public float InitialSpeed = 0;
	        [Serialize(Optional = true), PortableHash] public bool SuppressNoTagTargetFound;
        }

        /// <summary>
        /// Plainer, reflectively serialized alternative to AIParameters
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        [ReflectivePortableHashing(Explicit = true)]
        public class AIInfo
        {
            [Serialize, PortableHash]
            public ID<ShipAIRules> Type;
            /// <summary>
            /// Filled in the constructor from the whole legacy "AI" node, which also holds the
            /// Type.
            /// </summary>
            [Serialize(Alias=""), PortableHash]
            public AIParameters Parameters;

            public AIInfo(ID<ShipAIRules> type, AIParameters parameters) {
                Type = type;
                Parameters = parameters;
            }
        } 

        /// <summary>
        /// GetPlayerIndex maps Player, Neutral, Barbarian and Junk to player indices 0, -1, -2 and
        /// -3. The faction and Unique values are resolved at spawn time.
        /// </summary>
        public enum ShipAllegiance {
            Player, Neutral, Barbarian, Junk, FactionMilitary, FactionCivilian, Unique
        }

        public enum ShipCommandType {
            Follow, MoveToLocation, Attack
        }
        
        [GenericConstructor]
        protected ShipSpawner(GenericSerialReader reader, ProgressTracker pt)
        {
	        // Reads the explicitly serialized fields first; the shorthand keys below are then
	        // handled by hand.
	        reader.ReadContent(this, progressTracker: pt);
	        
	        // The keys are checked in order, so a single "Ship" wins over "Ships", which wins over
	        // "ShipCriteria". Only one source ever fills the ship list or the criteria.
	        if (reader.HasValueAt("Ship")) {
		        Ships = new List<ShipInfo>();
		        Ships.Add(reader.ReadFromPath<ShipInfo>("Ship"));
	        }
	        else if (reader.HasValueAt("Ships")) {
		        Ships = reader.ReadFromPath<List<ShipInfo>>("Ships");
		        // An empty list is rejected here because it would leave the roulette wheel with
		        // nothing to pick.
		        if (Ships.Count == 0) {
			        throw new DeserializeException("Must specify at least one Ship or Ships.");
		        }
	        }
	        else if (reader.HasValueAt("ShipCriteria")) {
		        Criteria = reader.ReadFromPath<ShipCriteria>("ShipCriteria");
	        }
	        else {
		        throw new DeserializeException("Must specify one of Ship, Ships, or ShipCriteria.");
	        }
	        
            // A single "AI" block is stored under the default (empty) tag, so it acts as the
            // fallback in GetAIInfo. Dictionary.Add throws if AIByTag was also given an entry for
            // the empty tag.
            if (reader.HasValueAt("AI")) {
                ID<ShipAIRules> type = reader.ReadFromPath<ID<ShipAIRules>>("AI/Type");
                AIParameters parameters = reader.ReadFromPath<AIParameters>("AI");
                AIByTag ??= new Dictionary<ID<BuiltinShipTag>, AIInfo>();
                AIByTag.Add(default(ID<BuiltinShipTag>), new AIInfo(type, parameters));
            }

            // Like "AI", a single "InitialShipCommand" becomes the fallback entry under the
            // default tag. It also throws on a duplicate key.
            if (reader.HasValueAt("InitialShipCommand")) {
                ShipCommand initialShipCommand = reader.ReadFromPath<ShipCommand>("InitialShipCommand");
                InitialShipCommandByTag ??= new Dictionary<ID<BuiltinShipTag>, ShipCommand>();
                InitialShipCommandByTag.Add(default(ID<BuiltinShipTag>), initialShipCommand);
            }

            // Only the Ship/Ships path builds a wheel. The ShipCriteria path leaves it null, and
            // PickSpawnShips relies on that null to switch to the criteria.
            if (Ships != null) {
                _rouletteWheel = new FloatRouletteWheel<ShipInfo>();
                foreach (ShipInfo shipInfo in Ships) {
                    _rouletteWheel.Add(shipInfo, shipInfo.ChanceWeight);
                }
            }
        }

        /// <summary>
        /// Starts from desiredLoc and lets Algorithms.SeparateCircles push the new ship's circle
        /// away from every ship already in sim.Ships. The result is where the ship can be placed.
        /// </summary>
        public static Vector2 GetSpawnLocation(SimRoot sim, Vector2 desiredLoc, float shipRadius, Rand rand) {
            if (sim == null) {
                throw new ArgumentNullException(nameof(sim));
            }

            Vector2 loc = desiredLoc;
            // Index 0 is the new ship's circle and index i ≥ 1 is existing ship i - 1. The
            // position callback ignores its index and always writes the new center back into loc.
            Algorithms.SeparateCircles(rand, 1, sim.Ships.Count, i => {
                if (i == 0) {
                    return new Circle(ref loc, shipRadius);
                } else {
                    return sim.Ships[i - 1].DetWorldBoundingCircle;
                }
            }, (i, center) => loc = center, buffer: 0.01f);

            return loc;
        }

        /// <summary>
        /// Station and OperationalStation both add a SpaceStation, which is operating only with
        /// OperationalStation. Landmark is used only when neither station flag is set.
        /// HideUntilDiscovered makes either component start undiscovered. Invulnerable is applied
        /// on its own, whatever the other flags are.
        /// </summary>
        public static void AddFeatures(Ship ship, SpawnedShipFeatures features) {
            if ((features & SpawnedShipFeatures.Station) != 0
                || (features & SpawnedShipFeatures.OperationalStation) != 0)
            {
                ship.AddSpecialComponent(new SpaceStation {
                    IsDiscovered = (features & SpawnedShipFeatures.HideUntilDiscovered) == 0,
                    IsOperating = (features & SpawnedShipFeatures.OperationalStation) != 0
                });
            }
            else if ((features & SpawnedShipFeatures.Landmark) != 0)
            {
                ship.AddSpecialComponent(new Landmark {
                    IsDiscovered = (features & SpawnedShipFeatures.HideUntilDiscovered) == 0
                });
            }

            if ((features & SpawnedShipFeatures.Invulnerable) != 0)
            {
                ship.SelfInvulnerable = true;
            }
        }

        /// <summary>
        /// Seeded from the caller's value, so the same seed gives the same health for each part.
        /// </summary>
        public static void SetRandomHealth(Ship ship, Range<float>? healthRange, ulong seed) {
            if (healthRange == null) {
                return;
            }
            
            using var rand = TempFastRand.Alloc(seed);
            foreach (var part in ship.Parts) {
                // The bounds are clamped to at least 1 and at most MaxHealth. With MaxHealth 200
                // and a range of 0.5 to 0.9, min is 100 and max is 180. A range of 0 to 2 becomes
                // 1 to 200.
                int min = Mathx.Max((int)(part.Rules.MaxHealth * healthRange.Value.Min), 1);
                int max = Mathx.Min((int)(part.Rules.MaxHealth * healthRange.Value.Max), part.Rules.MaxHealth);
                part.Health = rand.Int32(min, max);
            }
        }

        /// <summary>
        /// ResourcesMatchesInitialLoadout replays this exact sequence of random draws. Any change
        /// to the order of grids, tiles, picks or Int32 calls here must be mirrored there, or every
        /// later check fails.
        /// </summary>
        public static void AddResourceLoadout(Ship ship, List<ResourceTypeLoadoutRules> loadout, ulong seed) {
            if (ship == null) {
                throw new ArgumentNullException(nameof(ship));
            }
            if (loadout == null) {
                throw new ArgumentNullException(nameof(loadout));
            }
            
            // Both temporary objects are pooled, and using returns them when the method ends.
            using var rand = TempFastRand.Alloc(seed);
            using var roulette = TempFloatRouletteWheel<ResourceTypeLoadoutRules>.Alloc();
            foreach (var rrule in loadout) {
                roulette.Add(rrule, rrule.RandomWeight);
            }

            foreach (FlexResourceGrid grid in FlexResourceGrid.GetAllOnShip(ship)) {
                foreach (var tile in grid) {
                    // Tiles with a confirmed preferred type are skipped without a random draw, so
                    // they don't shift the sequence for later tiles.
                    if (tile.PreferredResourceType.Confirmed != null) {
                        continue;
                    }
                    var entry = roulette.PickRandom(rand).Object;
                    // An entry with the default resource type means "leave this tile empty". It
                    // consumes the pick but no quantity roll.
                    if (entry.ResourceType == default(ID<ResourceRules>)) {
                        continue;
                    }
                    int amt = rand.Int32(entry.Quantity);
                    tile.SetResources(amt, entry.ResourceType);
                }
            }
        }

        /// <summary>
        /// Rebuilds the same seeded roulette and walks the tiles in the same order as
        /// AddResourceLoadout. It returns false at the first tile whose type or amount differs from
        /// what that seed would have produced, and true only when every tile agrees.
        /// </summary>
        public static bool ResourcesMatchesInitialLoadout(Ship ship, List<ResourceTypeLoadoutRules> loadout, ulong seed)
        {
	        if (ship is null) {
		        throw new ArgumentNullException(nameof(ship));
	        }
	        if (loadout is null) {
		        throw new ArgumentNullException(nameof(loadout));
	        }

	        using var rand = TempFastRand.Alloc(seed);
	        using var roulette = TempFloatRouletteWheel<ResourceTypeLoadoutRules>.Alloc();
	        foreach (var rrule in loadout) {
		        roulette.Add(rrule, rrule.RandomWeight);
	        }

	        foreach (var grid in FlexResourceGrid.GetAllOnShip(ship)) {
		        foreach (var tile in grid) {
			        if (tile.PreferredResourceType.Confirmed != null) {
				        continue;
			        }
			        var entry = roulette.PickRandom(rand).Object;
			        // Mirrors the empty pick in AddResourceLoadout: the tile must hold no
			        // resource, and no quantity is rolled.
			        if (entry.ResourceType == default(ID<ResourceRules>)) {
				        // NOTHING should be what they were dropped as.
				        if (tile.ResourceType is not null) {
					        return false;
				        }
				        continue;
			        }
			        if (tile.ResourceType != entry.ResourceType) {
				        return false;
			        }
			        // The amount is rolled only after the type matches, just as in
			        // AddResourceLoadout, so both methods use the Rand in the same order.
			        int amt = rand.Int32(entry.Quantity);
			        if (tile.Resources != amt) {
				        return false;
			        }
		        }
	        }

	        return true;
        }

        /// <summary>
        /// Spawns every ship chosen for this spawn index at loc and appends one entry per ship to
        /// spawned. The first ship becomes the fleet leader that later ships' AI parameters point
        /// to.
        /// </summary>
        protected override void DoSpawn(SimRoot sim, Rand rand, int wholeSpawnSeed, int index,
            int totalCount, object spawnData,
            Vector2 loc, List<SpawnedObject> parentTree,
            SpawnedObjectCollection spawnedObjects, float areaRadius, bool loadInstantly,
            List<(ObjectID? obj, Ship
                ship, StasisSpawner
                stasisSpawner, int? stasisShipIndex)> spawned) {
            // Each entry holds the ship ID, its tags (null for roulette picks) and its faction,
            // which decides faction-based allegiance.
            var shipsToSpawn = TempList<(ID<BuiltinShipRules> shipID, IReadOnlySet<ID<BuiltinShipTag>>
                tags, ID<FactionRules>?
                faction)>.Alloc();
            PickSpawnShips(sim, rand, wholeSpawnSeed, index, totalCount, loc, shipsToSpawn);
            
            ObjectID? fleetLeader = null;
            foreach (var (shipID, tags, faction) in shipsToSpawn) {
                // Allegiance is worked out per ship because FactionMilitary and FactionCivilian
                // depend on the picked ship's faction.
                int allegiance = GetPlayerIndex(sim, faction);
                // A null name, when there is no generator, leaves the ship's own name in place.
                string name = NameGenerator?.GenerateName(rand, MaxNameLength);

                GetFameInfo(shipID, out var fame, out var maxFame, rand);

                // One draw per ship gives the ID that seeds random health and the resource
                // loadout, and is handed to the stasis spawner so it can rebuild the same ship.
                // The sim.Rand draws here and below come in a fixed order; reordering them changes
                // every later value.
                ulong projectedID = sim.Rand.UInt64();

                // Ships in an area that should start in stasis are not loaded. Only a
                // StasisShipSpawner carrying all the settings is registered.
                if (sim.Stasis.SelfActive && sim.Stasis.ShouldSpawnIntoStasis(loc)) {
                    // fleetLeader is still null for the first ship, so only the ships after it get
                    // a FleetLeader in their AI parameters.
                    GetAIInfo(tags, out ID<ShipAIRules>? type, out AIParameters parameters, fleetLeader);

                    var stasisSpawner = new StasisShipSpawner(
                        sim, shipID, loc, Features, projectedID, Tags
                    ) {
                        Direction = sim.Rand.Direction(),
                        AI = type,
                        AIParameters = parameters,
                        ObjectAllegiance = allegiance,
                        InitToMax = InitToMax,
                        RememberPhysicalState = RememberPhysicalState,
                        RememberResourcesAndCrew = RememberResourcesAndCrew,
                        SpawnCrew = SpawnCrew,
                        OverrideName = name,
                        Fame = fame,
                        MaxFame = maxFame,
                        RandomHealthRange = RandomHealthRange,
                        ResourceLoadout = ResourceLoadout,
                        Labels = Labels
                    };
                    sim.Stasis.AddStasisSpawner(stasisSpawner);
                    spawned.Add((stasisSpawner.ReservedObjectID, null, stasisSpawner, allegiance));
                    // The reserved ID of the first ship, in stasis or live, becomes the fleet
                    // leader for the rest.
                    fleetLeader ??= stasisSpawner.ReservedObjectID;
                }
                else {
                    var shipFile = GameApp.Rules.BuiltinShips[shipID].File;
                    var loadedShip = shipFile.LoadFullShip(allegiance, SpawnCrew, projectedID);
                    // Only physical state is maxed here; resources are left to ResourceLoadout.
                    if (InitToMax)
                        loadedShip.InitializeToMax(physical: true, resources: false);
                    if (name != null)
                        loadedShip.Metadata.PlainShipName = name;
                    loadedShip.WorldRotation = sim.Rand.Direction();
                    
                    // The bounding radius is known only after loading, so placement comes after
                    // the ship file is read.
                    loadedShip.WorldCenter = GetSpawnLocation(
                        sim, loc, loadedShip.WorldBoundingRadius, sim.Rand);

                    // Copies the spawner's Tags into a new set so the ship does not share the
                    // spawner's collection.
                    loadedShip.Tags = Tags != null ? new HashSet<ID<SimObjectSpawner>>(Tags) : null;
                    AddFeatures(loadedShip, Features);
                    // Uses projectedID as the seed, matching the seed given to the stasis spawner
                    // below.
                    SetRandomHealth(loadedShip, RandomHealthRange, projectedID);
                    if (ResourceLoadout != null) {
                        AddResourceLoadout(loadedShip, ResourceLoadout, projectedID);
                    }

                    if (Labels != null) {
                        foreach (var label in Labels) {
                            loadedShip.AddLabel(label);
                        }
                    }
                    
                    GetAIInfo(tags, out ID<ShipAIRules>? type, out AIParameters parameters, fleetLeader);
                    
                    if (type != null) {
                        loadedShip.AI = new ShipAI(GameApp.Rules.ShipAIs[type.Value], parameters);
                    }
                    
                    // The ship is added to the simulation before the mode callback and fame, which
                    // receive the ship itself.
                    sim.Ships.Add(loadedShip);
                    sim.Mode.OnShipSpawned(loadedShip, isInitSpawn: true);
                    // Fame is recorded only when positive and only in career mode; otherwise the
                    // as-cast yields null and the call is skipped.
                    if (fame > 0) {
                        (sim.Mode as CareerSimModeManager)?.SetShipFameInfo(loadedShip, fame, maxFame);
                    }
                    
                    spawned.Add((loadedShip.UniqueID, loadedShip, null, allegiance));

                    // A live ship also gets a stasis spawner, reserved for its own UniqueID and
                    // attached through StasisHandler. It carries the same settings as the stasis
                    // branch, so the ship can later be rebuilt from them.
                    var stasisSpawner = new StasisShipSpawner(
                        sim, shipID, loc, Features, projectedID, Tags
                    ) {
                        Direction = sim.Rand.Direction(),
                        AI = type,
                        AIParameters = parameters,
                        ObjectAllegiance = allegiance,
                        InitToMax = InitToMax,
                        RememberPhysicalState = RememberPhysicalState,
                        RememberResourcesAndCrew = RememberResourcesAndCrew,
                        SpawnCrew = SpawnCrew,
                        OverrideName = name,
                        Fame = fame,
                        MaxFame = maxFame,
                        RandomHealthRange = RandomHealthRange,
                        ResourceLoadout = ResourceLoadout,
                        Labels = Labels
                    };
                    stasisSpawner.ReservedObjectID = loadedShip.UniqueID;
                    loadedShip.AddSpecialComponent(new StasisShipSpawner.StasisHandler(stasisSpawner));
                    fleetLeader ??= loadedShip.UniqueID;
                    
                    // Initial commands are applied only to live ships; ships spawned into stasis
                    // never get one here.
                    if (InitialShipCommandByTag is { Count: > 0}) {
                        var initialShipCommand = GetCommandForShip(tags);
                        if (initialShipCommand != null) {
                            var targetObj = spawnedObjects.FindObject(initialShipCommand.TargetsTag, loc, rand, null);
                            ApplyCommandToShip(loadedShip, initialShipCommand, targetObj);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills toSpawn for one spawn index. The roulette path adds exactly one ship. The criteria
        /// path adds one ship per tier in tiersToSpawn, which is one tier unless
        /// FleetTierRemapTable remaps it.
        /// </summary>
        private void PickSpawnShips(SimRoot sim, Rand rand, int wholeSpawnSeed, int index, int totalCount, Vector2 loc, List<(ID<BuiltinShipRules> shipID, IReadOnlySet<ID<BuiltinShipTag>> tags, ID<FactionRules>? faction)> toSpawn) {
            if (_rouletteWheel != null) {
                // If there's a roulette wheel, then we ignore ShipCriteria here
                var shipID = _rouletteWheel.PickRandom(rand).Object.ShipID;
                var faction = GameApp.Rules.BuiltinShips[shipID].Faction;
                toSpawn.Add((shipID, null, faction));
                return;
            }
            
            // Resolves the tier range first, then the list of tiers, then a faction and a ship for
            // each tier.
            Range<int>? tier = Criteria.Tier;
            // The map node's tier range is added to Criteria.Tier end by end. Tier 0..1 on a node
            // of 3..5 gives 3..6; with no Tier the node range is used as it is.
            if (Criteria.UseLocalTier) {
                if (Criteria.UseTierField) {
                    throw new InvalidOperationException("Cannot use both UseLocalTier and UseTierField.");
                }
                var careerManager = sim.Game.Mode as CareerGameModeManager ?? throw new InvalidOperationException("Can only use UseLocalTier with career mode.");
                Range<int> localTier = careerManager.GetMapNodeData(sim.MapNode).TierRange!.Value;
                if (tier != null) {
                    tier = new Range<int>(tier.Value.Min + localTier.Min, tier.Value.Max + localTier.Max);
                }
                else {
                    tier = localTier;
                }
            }
            else if (Criteria.UseTierField) {
                var careerManager = sim.Mode as CareerSimModeManager ?? throw new InvalidOperationException("Can only use UseTierField with career mode.");
                // The tier field gives one tier at loc. Tier -1..1 with a field value of 4 gives
                // 3..5; with no Tier it gives exactly 4.
                int localTier = careerManager.TierFields.GetTier(loc);
                if (tier != null) {
                    tier = new Range<int>(tier.Value.Min + localTier, tier.Value.Max + localTier);
                }
                else {
                    tier = localTier;
                }
            }

            var tiersToSpawn = TempList<Range<int>?>.Alloc();

            // Needs a single tier, such as 2..2. One option array is picked at random, and each of
            // its values becomes a one-tier entry, so the option {1,1,3} spawns three ships.
            if (Criteria.FleetTierRemapTable != null) {
                if (tier == null || tier.Value.Min != tier.Value.Max) {
                    throw new InvalidOperationException("Cannot use FleetTierRemapTable without a definitive original tier.");
                }

                if (Criteria.FleetTierRemapTable.TryGetValue(tier.Value.Min, out var newTierOptions)) {
                    var remappedTier = rand.SelectElement(newTierOptions);
                    foreach (var tierValue in remappedTier) {
                        tiersToSpawn.Add(new Range<int>(tierValue));
                    }
                }
            }

            // With no remap table, no entry for the tier, or an empty option, the spawn falls back
            // to one ship at the resolved tier, which may be null.
            if (tiersToSpawn.Count == 0) {
                tiersToSpawn.Add(tier);
            }
                
            for (int tierIndex=0; tierIndex<tiersToSpawn.Count; tierIndex++) {
                List<ID<FactionRules>> factions = null;
                // A synchronized faction from an earlier pick overrides both the local weights and
                // Criteria.Factions.
                if (s_synchronizedFaction != null) {
                    factions = new List<ID<FactionRules>>();
                    factions.Add(s_synchronizedFaction.Value);
                }
                else if (Criteria.UseLocalFactionWeights) {
                    // Each faction with positive strength at this map node is weighted by that
                    // strength, filtered by Criteria.Factions when given. One faction is then
                    // drawn for this tier.
                    FloatRouletteWheel<ID<FactionRules>> roulette = new();

                    foreach (FactionRules rules in GameApp.Rules.Factions) {
                        float strength = sim.MapNode.GetFactionStrength(rules.ID);
                        if (strength > 0) {
                            if (Criteria.Factions == null || Criteria.Factions.Contains(rules.ID)) {
                                roulette.Add(rules.ID, strength);
                            }
                        }
                    }

                    factions = new List<ID<FactionRules>>();
                    factions.Add(roulette.PickRandom(rand).Object);
                }
                else {
                    factions = Criteria.Factions;
                }
                
                Range<int>? desiredTier = tiersToSpawn[tierIndex];
                if (Criteria.UseEvenTierDistribution) {
                    if (desiredTier != null) {
                        var range = desiredTier.Value;
                        // Trims both ends of the range to tiers that have matching ships. If none
                        // match, Min rises until it equals Max and the second loop does nothing.
                        while (range.Min < range.Max
                               && !GameApp.Rules.BuiltinShips.HasMatchingShips(factions, range.Min, Criteria.Difficulty, Criteria.Tags)) {
                            range.Min++;
                        }
                        while (range.Max > range.Min
                               && !GameApp.Rules.BuiltinShips.HasMatchingShips(factions, range.Max, Criteria.Difficulty, Criteria.Tags)) {
                            range.Max--;
                        }

                        // Integer division spreads the indices over the trimmed tiers. For tiers
                        // 2..5 and totalCount 8, count is 4, indices 0 and 1 get tier 2, and index
                        // 7 gets 7*4/8 + 2 = 5.
                        int count = range.Max - range.Min + 1;
                        int selected = index * count / totalCount + range.Min;

                        desiredTier = new Range<int>(selected);
                    }
                }
                
                BuiltinShipRules shipRules;
                do {
                    if (Criteria.UseEvenShipTypeDistribution) {
                        // The looping index separates the entries of one remapped fleet. With
                        // index 2, three tiers, tierIndex 1 and wholeSpawnSeed 10, the index is
                        // 17.
                        shipRules = GameApp.Rules.BuiltinShips.GetMatchingShipAtLoopingIndex(index * tiersToSpawn.Count + tierIndex + wholeSpawnSeed, factions, desiredTier, Criteria.Difficulty, Criteria.Tags);
                    }
                    else {
                        shipRules = GameApp.Rules.BuiltinShips.GetRandomMatchingShip(rand, factions, desiredTier, Criteria.Difficulty, Criteria.Tags);
                    }
                
                    if (shipRules == null) {
                        // Each failed pass widens the range by one on each side, so 3..3 becomes
                        // 2..4 and then 1..5. Without expansion, or with no tier at all, a failed
                        // pick throws.
                        if (Criteria.AllowTierRangeExpansion && desiredTier != null) {
                            Range<int> range = desiredTier.Value;
                            desiredTier = new Range<int>(range.Min - 1, range.Max + 1);
                        }
                        else {
                            throw new InvalidOperationException("Unable to find any ships that match criteria.");
                        }
                    }
                    
                } while (shipRules == null);

                // While faction synchronization is active, the first picked ship's faction is
                // stored so later picks use it.
                if (s_synchronizeFactionsCount > 0 && s_synchronizedFaction == null) {
                    s_synchronizedFaction = shipRules.Faction;
                }
                
                toSpawn.Add((shipRules.ID, shipRules.Tags, shipRules.Faction));
            }
        }

        /// <summary>
        /// Returns the AI type and parameters for a ship with these tags. The first tag in the
        /// set's iteration order that has an entry wins, then the empty tag is tried, and otherwise
        /// both outputs are null.
        /// </summary>
        private void GetAIInfo(IReadOnlySet<ID<BuiltinShipTag>> tags, out ID<ShipAIRules>? type, out AIParameters parameters, ObjectID? fleetLeader) {
            if (AIByTag == null || AIByTag.Count == 0) {
                type = null;
                parameters = null;
                return;
            }

            AIInfo aiInfo = null;
            
            // Roulette-picked ships pass null tags, so only the empty-tag entry can apply to them.
            if (tags != null) {
                foreach (var tag in tags) {
                    if (AIByTag.TryGetValue(tag, out aiInfo)) {
                        break;
                    }
                }
            }

            if (aiInfo == null) {
                AIByTag.TryGetValue(default(ID<BuiltinShipTag>), out aiInfo);
            }

            if (aiInfo != null) {
                type = aiInfo.Type;
                parameters = aiInfo.Parameters;
                // The parameters are cloned before FleetLeader is set, so the shared AIInfo stays
                // unchanged for later ships and spawns.
                if (fleetLeader != null) {
                    parameters = parameters.Clone();
                    parameters.FleetLeader = fleetLeader;
                }
            }
            else {
                type = null;
                parameters = null;
            }
        }

        /// <summary>
        /// Uses the same lookup order as GetAIInfo: the first matching tag, then the empty tag,
        /// otherwise null.
        /// </summary>
        private ShipCommand GetCommandForShip(IReadOnlySet<ID<BuiltinShipTag>> tags) {
            if (InitialShipCommandByTag is not { Count: > 0 }) {
                return null;
            }
            ShipCommand initialShipCommand = null;

            if (tags != null) {
                foreach (var tag in tags) {
                    if (InitialShipCommandByTag.TryGetValue(tag, out initialShipCommand)) {
                        break;
                    }
                }
            }

            if (initialShipCommand == null) {
                InitialShipCommandByTag.TryGetValue(default(ID<BuiltinShipTag>), out initialShipCommand);
            }

            return initialShipCommand;
        }

        /// <summary>
        /// Starts from Fame and MaxFame and, when the ship's rules have a tier with an entry, adds
        /// a roll from FamePerTier and lowers maxFame to a roll from MaxFamePerTier. With Fame 10
        /// and FamePerTier[3] of 5..15, a tier-3 ship gets about 15 to 25. Fame is not clamped to
        /// maxFame here.
        /// </summary>
        private void GetFameInfo(ID<BuiltinShipRules> shipID, out int fame, out int maxFame, Rand rand) {
            fame = Fame;
            maxFame = MaxFame;

            if (FamePerTier != null || MaxFamePerTier != null) {
	            // Ships whose rules have no tier keep only the base Fame and MaxFame.
	            if (GameApp.Rules.BuiltinShips[shipID].Tier is {} tier) {
                    if (FamePerTier != null && FamePerTier.TryGetValue(tier, out var famePerTier)) {
                        fame += rand.Int32(famePerTier);
                    }
                    if (MaxFamePerTier != null && MaxFamePerTier.TryGetValue(tier, out var maxFamePerTier)) {
                        maxFame = Mathx.Min(maxFame, rand.Int32(maxFamePerTier));
                    }
                }
            }
        }

        /// <summary>
        /// Turns Allegiance into a player index for one ship. Faction allegiances use the ship's
        /// faction rules, and Unique allocates a new career-mode index on each call that is not
        /// synchronized.
        /// </summary>
        private int GetPlayerIndex(SimRoot sim, ID<FactionRules>? faction) {
            // If this spawner is synchronized, the first spawned ship's allegiance and faction is what will be used
            // for every subsequent ship
            if (s_synchronizedAllegiance != null) {
                return s_synchronizedAllegiance.Value;
            }

            int allegiance = Allegiance switch {
                ShipAllegiance.Player => 0,
                ShipAllegiance.Neutral => -1,
                ShipAllegiance.Barbarian => -2,
                ShipAllegiance.Junk => -3,
                ShipAllegiance.FactionMilitary => faction != null ? GameApp.Rules.GetFactionRules(faction.Value).MilitaryPlayerIndex : throw new InvalidOperationException("Cannot spawn ship with 'FactionMilitary' allegiance if the ship itself has no faction."),
                ShipAllegiance.FactionCivilian => faction != null ? GameApp.Rules.GetFactionRules(faction.Value).CivilianPlayerIndex : throw new InvalidOperationException("Cannot spawn ship with 'FactionCivilian' allegiance if the ship itself has no faction."),
                ShipAllegiance.Unique => ((sim.Mode as CareerSimModeManager) ?? throw new InvalidOperationException("Cannot spawn ship with 'Unique' allegiance if the game mode is not Career Mode.")).AllocUniquePlayerIndex(),
                _ => throw new ArgumentOutOfRangeException()
            };
            
            // If Synchronize is on, make sure we store the result for future calls.
            // This is called BEFORE the synchronizedAllegiance is set, so that computations for random allegiance get that result.
            if (s_synchronizedAllegianceCount > 0 && s_synchronizedAllegiance == null) {
                // Only the first computed value is stored; later calls return it from the check at
                // the top.
                s_synchronizedAllegiance = allegiance;
            }
            
            return allegiance;
        }
    }
