/*
 * Picks one of several configured doodad types for each spawned object and then spawns it, either
 * into stasis or directly into the simulation. GetSpawnData makes a weighted random pick and
 * returns the chosen index into DoodadTypes as the spawn data. GetExtraTags, GetRadius and DoSpawn
 * cast that object back to an int and look up the same entry. Parameters runs parallel to
 * DoodadTypes and is filled once at construction. MultiSpawnedObjectSearch only holds serialized
 * search settings, read either from a bare tag or from a full object.
 */
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.ObjectText;
using Halfling.PortableHashing;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectText;
using System.Collections.Generic;

namespace Garvetix.Generators.Simulation;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Doodads")]
[TrackMultipleReferences]
[ReflectivePortableHashing(Explicit = true)]
internal class DoodadSpawner : SimObjectSpawner
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    public class DoodadTypeInfo
    {
        [Serialize, PortableHash]
        public ID<DoodadRules> Type;
        [Serialize(Optional = true), PortableHash]
        public ID<FactionRules>? Faction;
        [Serialize(Optional = true), PortableHash]
        public float ChanceWeight = 1;

        [ObjectTextConstructor]
        public DoodadTypeInfo(ObjectTextSerializer s, IOTNode node)
        {
            // A bare field node is shorthand for the type ID alone, which leaves Faction null and
            // ChanceWeight at 1. Any other node fills every field reflectively.
            if (node is OTFieldNode fieldNode) Type = s.Read<ID<DoodadRules>>(fieldNode);
            else s.ReflectiveRead(node, this);
        }
    }

    [Serialize(Optional = true), PortableHash]
    public DynamicValueMode ScaleMode;
    [PortableHash]
    public readonly DoodadParameters[] Parameters;
    [PortableHash]
    public readonly List<DoodadTypeInfo> DoodadTypes = new();
    [Serialize(Optional = true), PortableHash]
    public Range<float> ScaleFactor = 1;

    [GenericConstructor]
    protected DoodadSpawner(GenericSerialReader reader, ProgressTracker pt)
    {
        reader.ReadContent(this, default, pt, null);
        // The singular "DoodadType" key is checked first; when it is present, any "DoodadTypes"
        // list is not read.
        if (reader.HasValueAt("DoodadType")) DoodadTypes.Add(reader.ReadFromPath<DoodadTypeInfo>("DoodadType", default, null, null));
        else if (reader.HasValueAt("DoodadTypes")) DoodadTypes.AddRange(reader.ReadFromPath<DoodadTypeInfo[]>("DoodadTypes", default, null, null));
        // Refusing an empty list guarantees GetSpawnData always has at least one entry to add to
        // the roulette.
        if (DoodadTypes.Count == 0) throw new DeserializeException("Must specify at least one DoodadType or DoodadTypes.");
        Parameters = new DoodadParameters[DoodadTypes.Count];
        for (int i = 0; i < DoodadTypes.Count; i++)
        {
            // Each type's rules read their own parameters from the same reader that filled the
            // spawner's fields.
            Parameters[i] = GameApp.Rules.GetDoodadRules(DoodadTypes[i].Type).ReadParameters(reader);
        }
    }

    protected override object GetSpawnData(SimRoot sim, int i, int totalCount, Rand rand)
    {
        // The wheel is a pooled temporary, and the using declaration releases it when the method
        // returns.
        using var roulette = TempFloatRouletteWheel<int>.Alloc();
        for (int j = 0; j < DoodadTypes.Count; j++)
        {
            var type = DoodadTypes[j];
            float weight = type.ChanceWeight;
            // A faction entry's weight is multiplied by that faction's strength at the current map
            // node. For example, ChanceWeight 2 with strength 0.5 gives weight 1.
            if (type.Faction.HasValue) weight *= sim.MapNode.GetFactionStrength(type.Faction.Value);
            roulette.Add(j, weight);
        }
        // The chosen index is returned boxed as the spawn data that the other overrides cast back
        // to int.
        return roulette.PickRandom(rand).Object;
    }

    protected override HashSet<ID<SimObjectSpawner>> GetExtraTags(object spawnData)
    {
        // Null spawn data yields no extra tags; otherwise the tags come from the chosen type's
        // rules.
        if (spawnData is null) return null;
        return GameApp.Rules.GetDoodadRules(DoodadTypes[(int)spawnData].Type).Tags;
    }

    protected override float GetRadius(SimRoot sim, Rand rand, object spawnData)
    {
        int index = (int)spawnData;
        var type = DoodadTypes[index].Type;
        var rules = GameApp.Rules.GetDoodadRules(type);
        return rules.SpawnRadius;
    }

    protected override void DoSpawn(SimRoot sim, Rand rand, int wholeSpawnSeed, int index, int totalCount, object spawnData, Vector2 loc, List<SpawnedObject> parentTree, SpawnedObjectCollection spawnedObjects, float areaRadius, bool loadInstantly, List<(ObjectID?, Ship, StasisSpawner, int?)> spawned)
    {
        int doodadTypeIndex = (int)spawnData;
        var doodadType = DoodadTypes[doodadTypeIndex].Type;
        var rules = GameApp.Rules.GetDoodadRules(doodadType);
        // A random value from ScaleFactor (default exactly 1) is multiplied by GetDynamicValue for
        // ScaleMode. So with the default range and a dynamic value of 3, the radius is 3.
        float radius = rand.Single(ScaleFactor) * GetDynamicValue(ScaleMode, parentTree, areaRadius, 1);
        var doodadParameters = Parameters[doodadTypeIndex];
        StasisDoodadSpawner stasisSpawner;
        // Stasis is used only when the rules accept these parameters and the stasis system is
        // active. The recorded entry then carries the reserved object ID and the stasis spawner
        // but no ship or player index.
        if (rules.CanSpawnIntoStasis(doodadParameters) && sim.Stasis.SelfActive)
        {
            stasisSpawner = new StasisDoodadSpawner(sim, doodadType, loc, rand.Direction(), rand.UInt64(), doodadParameters, radius, Tags);
            sim.Stasis.AddStasisSpawner(stasisSpawner);
            spawned.Add((stasisSpawner.ReservedObjectID, null, stasisSpawner, null));
        }
        else
        {
            var obj = rules.SpawnAt(sim, loc, rand.Direction(), rand, doodadParameters, spawnedObjects, null, loadInstantly, default, radius, Tags);
            // SpawnAt can return null, and then nothing is recorded. Otherwise the ship slot is
            // filled only if the object with that ID is a Ship, along with its player index.
            if (obj is not null)
            {
                var id = obj.UniqueID;
                var ship = sim[id] as Ship;
                spawned.Add((id, ship, null, ship?.Metadata.PlayerIndex));
            }
        }
    }
}

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class MultiSpawnedObjectSearch
{
    [Serialize, PortableHash]
    public ID<SimObjectSpawner> Tag { get; set; }
    [Serialize(Optional = true), PortableHash]
    public SpawnedObjectSearchMode Mode { get; set; } = SpawnedObjectSearchMode.Latest;
    [Serialize(Optional = true), PortableHash]
    public int Max { get; set; } = int.MaxValue;
    [Serialize(Optional = true), PortableHash]
    public bool LimitToBatch { get; set; }
    [Serialize(Optional = true), PortableHash]
    public bool LimitToFleet { get; set; }
    [Serialize(Optional = true), PortableHash]
    public HashSet<ID<FactionRules>> OnlyFactions { get; set; }
    [Serialize(Optional = true), PortableHash]
    public bool OnlyOpposingFactions { get; set; }
    [Serialize(Optional = true), PortableHash]
    public float Distance { get; set; } = float.PositiveInfinity;
    /// <summary>
    /// How many of the found objects a user of the search needs at the least; null for none.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public int? MinRequired { get; set; }

    [ObjectTextConstructor]
    protected MultiSpawnedObjectSearch(ObjectTextSerializer s, IOTNode node)
    {
        // Same shorthand as DoodadTypeInfo: a bare field sets only Tag, and the remaining settings
        // keep their defaults.
        if (node is OTFieldNode fieldNode) Tag = s.Read<ID<SimObjectSpawner>>(fieldNode);
        else s.ReflectiveRead(node, this);
    }

    public override string ToString()
    {
        // The text lists the main settings; OnlyFactions and MinRequired are not included.
        return $"{{{nameof(Mode)}: {Mode}, {nameof(Tag)}: {Tag}, {nameof(Max)}: {Max}, {nameof(LimitToBatch)}: {LimitToBatch}, {nameof(LimitToFleet)}: {LimitToFleet}, {nameof(Distance)}: {Distance}, {nameof(OnlyOpposingFactions)}: {OnlyOpposingFactions}}}";
    }
}
