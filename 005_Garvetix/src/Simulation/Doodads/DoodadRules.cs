/*
 * Abstract description of a doodad type, filled by reflective deserialization. On construction it
 * registers itself under its ID and any alternate IDs in a dictionary shared by the current
 * serialization operation. Subclasses spawn instances either at once through SpawnAt, or in two
 * steps through StartAsyncSpawn then FinishAsyncSpawn when they override SupportsAsyncSpawning to
 * true. MergeExtraSpawnTags combines the rule's tags with caller tags, and Doodad calls it on both
 * construction paths.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Generators.Simulation;
using Garvetix.Localization;
using Garvetix.Simulation.Stasis;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Simulation.Doodads;

[ReflectiveSerialization(Explicit = true)]
[SerialBaseType(Explicit = true, ValueFieldName = "")]
[ReflectivePortableHashing(Explicit = true)]
abstract class DoodadRules
{
    [Serialize, PortableHash]
    public ID<DoodadRules> ID;

    /// <summary>
    /// Alternate IDs that resolve to this same rules object in the registry.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public ID<DoodadRules>[]? OtherIDs;

    [Serialize(Optional = true)]
    public ISprite? Icon;
    [Serialize(Optional = true)]
    public KeyString? DescriptionKey;
    [Serialize(Optional = true)]
    public KeyString? UndiscoveredDescriptionKey;
    [Serialize]
    public KeyString CategoryKey;

    [Serialize(Optional = true), PortableHash]
    public bool HideInCreativeMode;
    [Serialize(Optional = true), PortableHash]
    public float SpawnRadius;
    /// <summary>
    /// Merged into the tags of every instance built from these rules.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public HashSet<ID<SimObjectSpawner>>? Tags;

    public abstract bool CanSpawnIntoStasis(DoodadParameters parameters);
    public abstract SimObject SpawnAt(
        SimRoot sim, Vector2 loc, Direction rot, Rand rand, DoodadParameters parameters,
        SpawnedObjectCollection spawnedObjects, byte[]? savedData, bool loadInstantly,
        ObjectID id = default, float scaleFactor = 1, HashSet<ID<SimObjectSpawner>>? tags = null);
    public abstract ISelectionState CreateSpawnerSelectionState(GameRoot game);

    /// <summary>
    /// The base async spawn methods throw NotSupportedException, so callers must check this before
    /// calling StartAsyncSpawn.
    /// </summary>
    public virtual bool SupportsAsyncSpawning => false;

    [GenericConstructor]
    protected DoodadRules(GenericSerialReader reader, ProgressTracker? pt)
    {
        reader.ReflectiveRead(this, progressTracker: pt);
        // Only the first dot is checked. For "foo.rock", dotIndex is 3 and the length is 8, so 3 <
        // 7 passes. ".rock" (index 0), "foo." (index 3 equals length-1) and "rock" (index -1) all
        // fail, while "a.b.c" passes.
        int dotIndex = ID.ToString().IndexOf('.');
        if (dotIndex < 1 || dotIndex >= ID.ToString().Length - 1) {
            throw new Exception($"Doodad ID '{ID}' must be in the form of 'author_name.doodad_name'.");
        }

        var doodadIDToRules = SerialState.CurrentOperation.GetCustomObject<Dictionary<ID<DoodadRules>, DoodadRules>>();
        // The lock lets rules be built on several threads while sharing one dictionary.
        lock (doodadIDToRules) {
            // Dictionary.Add throws on a duplicate key, so two rules sharing an ID or alias fail
            // the load. The primary ID is already added when an alias collides.
            doodadIDToRules.Add(ID, this);
            if (OtherIDs != null) {
                foreach (var otherID in OtherIDs) { doodadIDToRules.Add(otherID, this); }
            }
        }
    }

    /// <summary>
    /// Null means these rules take no per-spawn parameters.
    /// </summary>
    public virtual DoodadParameters? ReadParameters(GenericSerialReader reader) => null;
    public virtual IEnumerable<SceneComponent> CreateStasisSpawnerComponents(SimRoot sim, StasisDoodadSpawner spawner, DoodadParameters parameters) => Enumerable.Empty<SceneComponent>();

    public virtual object StartAsyncSpawn(SimRoot sim, Vector2 loc, Direction rot, Rand rand, DoodadParameters parameters, byte[]? savedData, bool loadInstantly, ObjectID id = default, float scaleFactor = 1) => throw new NotSupportedException();
    public virtual SimObject FinishAsyncSpawn(object asyncSpawnObj, SimRoot sim, Vector2 loc, Direction rot, Rand rand, DoodadParameters parameters, bool loadInstantly, float scaleFactor = 1, HashSet<ID<SimObjectSpawner>>? tags = null) => throw new NotSupportedException();
    public virtual void ConfigureAltClick(GameRoot game, SelectableButton btn) { }

    /// <summary>
    /// Returns null when both sets are null, and the non-null set itself when only one exists. Only
    /// when both exist does it build a new set: spawn {A} with rule {B} gives a fresh {A, B}.
    /// </summary>
    public HashSet<ID<SimObjectSpawner>>? MergeExtraSpawnTags(HashSet<ID<SimObjectSpawner>>? spawnTags)
    {
        if (spawnTags == null && Tags == null)
        {
            return null;
        }
        if (Tags == null)
        {
            return spawnTags;
        }
        if (spawnTags == null)
        {
            return Tags;
        }
        var newTags = new HashSet<ID<SimObjectSpawner>>(spawnTags);
        newTags.UnionWith(Tags);
        return newTags;
    }
}
