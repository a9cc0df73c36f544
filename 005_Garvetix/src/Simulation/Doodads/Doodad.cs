/*
 * A scene object whose behaviour comes from a shared DoodadRules record. It is built either from
 * rules plus optional spawn tags, or from a serial reader that finds the rules by ID in
 * GameApp.Rules. Both paths merge the rules' own tags into the instance tags. WriteTo writes the
 * same "ID", "RulesID" and "Tags" paths the reading constructor expects, then the reflective
 * fields. As a focus target, it waits for the map view to fade out before centering the camera on
 * itself.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Generators.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.Stasis;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;

namespace Garvetix.Simulation.Doodads;

[ReflectiveSerialization(Explicit = true)]
[SerialBaseType(Explicit = true)]
class Doodad : SimObject, IGenericSerializable, IFocusTarget
{
    public DoodadRules Rules { get; protected set; }
    public HashSet<ID<SimObjectSpawner>>? Tags { get; set; }

    public Doodad(DoodadRules rules, ObjectID id = default,
        HashSet<ID<SimObjectSpawner>>? spawnTags = null)
        : base(id, "unnamed node")
    {
        if (rules == null) { throw new ArgumentNullException(nameof(rules)); }
        // When only one of the two tag sets is non-null, MergeExtraSpawnTags returns that same
        // set, so Tags may be the rules' own set and editing it would change the rules.
        Tags = rules.MergeExtraSpawnTags(spawnTags);
        Rules = rules;
    }
    [GenericConstructor]
    public Doodad(GenericSerialReader reader)
        : base(reader.ReadFromPath<ObjectID>("ID"), "unnamed node")
    {
        if (reader == null) { throw new ArgumentNullException(nameof(reader)); }

        var rulesID = reader.ReadFromPath<ID<DoodadRules>>("RulesID");
        // An ID not found in the registry aborts construction with DeserializeAsNullException, so
        // Rules is never left unset.
        if (!GameApp.Rules.TryGetDoodadRules(rulesID, out DoodadRules? rules))
        {
            throw new DeserializeAsNullException();
        }
        Rules = rules;
        if (reader.HasValueAt("Tags"))
        {
            Tags = reader.ReadFromPath<HashSet<ID<SimObjectSpawner>>>("Tags");
        }
        // Rule tags are merged again after loading, so a saved set without them still gains them;
        // with no saved "Tags", the instance gets the rules' set.
        Tags = rules.MergeExtraSpawnTags(Tags);

        // The reflective read runs last, after Rules and Tags are already in place.
        reader.ReflectiveRead(this);
    }

    void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member) {
        WriteTo(writer);
    }
    public virtual void WriteTo(GenericSerialWriter writer)
    {
        writer.WriteToPath("ID", UniqueID);
        writer.WriteToPath("RulesID", Rules.ID);
        // Null tags are left out entirely, which matches the HasValueAt("Tags") check on the
        // reading side.
        if (Tags != null) { writer.WriteToPath("Tags", Tags); }

        writer.ReflectiveWrite(this);
    }

    public async void FocusCamera()
    {
        if (Game?.ShowMap == true)
        {
            // If a jump is already running, the method returns without focusing the camera.
            if (Game.IsDoingNodeJump) { return; }
            Game.JumpToNode(Game.CurrentMapNode);
            // Polls once per game update until the map display factor drops to zero or below, so
            // focusing starts only after the map is gone.
            while (Game.MapDisplayFactor > 0)
            {
                await Game.UntilUpdate();
            }
        }
        Sim!.Camera.ViewController.FocusOn(this, false, true, false, false,
            false, false, true, true);
    }

    /// <summary>
    /// Reports a fixed point with zero velocity, so the camera treats the doodad as static.
    /// </summary>
    Vector2 IFocusTarget.WorldCenter => WorldLocation;
    Vector2 IFocusTarget.WorldVelocity => Vector2.Zero;
    bool IFocusTarget.IsSignificant => true;
    bool IFocusTarget.ExistsInScene(SceneRoot scene) => (Root == scene);
}
