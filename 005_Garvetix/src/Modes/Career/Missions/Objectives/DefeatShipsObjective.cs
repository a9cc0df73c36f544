/*
 * Builds and runs a mission objective that is met by defeating a set of tracked target ships. The
 * nested Spawner resolves target ships from spawned mission objects and copies its settings onto a
 * new objective. The nested deserializer picks between this type and ProtectShipsObjective from
 * one flag. Once events are registered, each kill or surrender recounts every target through
 * IsDefeated, which decides completion, failure and display state. Display text, focus handling
 * and map areas fall back from the visible targets to an optional POI doodad and then an optional
 * landmark ship.
 */
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators;
using Garvetix.Generators.Simulation;
using Garvetix.GalaxyMap;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Collections;
using Halfling.Gui.Components.Text;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Ships.AI;
using Garvetix.Ships.AI.CommsModules;
using Halfling.PortableHashing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Garvetix.Modes.Career.Missions.Objectives;

/// <summary>
/// Two type names are registered, so data written as either DefeatShips or DestroyShips
/// deserializes into this class.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DefeatShips")]
[SerialDerivedType(TypeName = "DestroyShips")]
internal class DefeatShipsObjective : Objective
{
    /// <summary>
    /// Configuration read from mission data; CreateObjectiveImpl turns it into a live objective for
    /// one spawn location.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "DefeatShips")]
    [TrackMultipleReferences]
    [ReflectivePortableHashing(Explicit = true)]
    public class Spawner : ObjectiveSpawner
    {
        /// <summary>
        /// Search over spawned objects; every match becomes one target ship.
        /// </summary>
        [Serialize, PortableHash]
        public MultiSpawnedObjectSearch TargetsTag;

        /// <summary>
        /// When set, this takes precedence over TargetCountFraction.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public Range<int>? TargetCount;

        /// <summary>
        /// Fraction of the found targets that must be defeated, rounded up; only used when
        /// TargetCount is null.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public float? TargetCountFraction;

        /// <summary>
        /// Decides whether an empty target search invalidates the whole mission or just drops this
        /// objective.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public bool MissionInvalidIfZeroTargets;

        [Serialize(Optional = true), PortableHash]
        public SpawnedObjectSearch TargetAreaTag;

        [Serialize(Optional = true), PortableHash]
        public SpawnedObjectSearch TargetLandmarkTag;

        [Serialize(Optional = true), PortableHash]
        public bool AutoDiscoverTargetArea;

        [Serialize(Optional = true), PortableHash]
        public TierCombine TierCombineMode;

        [Serialize(Optional = true), PortableHash]
        public int TierOffset;

        /// <summary>
        /// This and OverrideDisplayFormatKey lack PortableHash, so they only affect display text,
        /// not the portable hash.
        /// </summary>
        [Serialize(Optional = true)]
        public bool ListTargetsIndividually;

        [Serialize(Optional = true)]
        public string OverrideDisplayFormatKey;

        /// <summary>
        /// When false, targets killed by anything other than the human player do not count toward
        /// completion.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public bool AllowNpcKills = true;

        /// <summary>
        /// When false, a surrender does not count as a defeat, and AI surrender to the player is
        /// suppressed on target ships.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public bool AllowSurrender = true;

        /// <summary>
        /// Returns null when nothing matches. Otherwise it returns a configured objective, with
        /// invalid set to false.
        /// </summary>
        protected override Objective CreateObjectiveImpl(SimRoot sim, Mission mission, Rand rand, SpawnedObjectCollection objects, Vector2 loc, out bool invalid)
        {
            List<ObjectiveTargetShip> list = new List<ObjectiveTargetShip>();
            // Each match is recorded by its map node and unique ID, not as a live ship reference.
            foreach (SimSpawner.SpawnedObject item in objects.FindObjects(TargetsTag, loc, rand, null))
            {
                list.Add(new ObjectiveTargetShip(sim.Game, sim.MapNode.UniqueID, item.UniqueID.Value));
            }

            // With no targets there is nothing to defeat, so no objective is created and invalid
            // reports whether the mission must be rejected.
            if (list.Count == 0)
            {
                invalid = MissionInvalidIfZeroTargets;
                return null;
            }

            DefeatShipsObjective defeatShipsObjective = new DefeatShipsObjective(list);
            if (TargetCount.HasValue)
            {
                Range<int> range = TargetCount.Value;
                // The random roll is clamped to the number of targets found, so a range of 3–6
                // with only 4 matches yields at most 4.
                defeatShipsObjective.TargetCount = Mathx.Min(rand.Int32(range), list.Count);
            }
            else if (TargetCountFraction.HasValue)
            {
                float fraction = TargetCountFraction.Value;
                // Rounds up so a fraction never requires zero ships when any exist: 5 targets at
                // 0.5 gives 2.5, then 3.
                defeatShipsObjective.TargetCount = (int)Mathx.Ceiling(list.Count * fraction);
            }

            if (TargetAreaTag != null)
            {
                // The POI and landmark are optional, and each is resolved only when its tag is
                // set.
                defeatShipsObjective.POIDoodadID = objects.FindObject(TargetAreaTag, loc, rand, null).UniqueID;
            }

            if (TargetLandmarkTag != null)
            {
                defeatShipsObjective.LandmarkID = objects.FindObject(TargetLandmarkTag, loc, rand, null).UniqueID;
            }

            defeatShipsObjective.DiscoverPOIWhenActivated = AutoDiscoverTargetArea;
            defeatShipsObjective.TierCombineMode = TierCombineMode;
            defeatShipsObjective.TierOffset = TierOffset;
            defeatShipsObjective.ListTargetsIndividually = ListTargetsIndividually;
            defeatShipsObjective.OverrideDisplayFormatKey = OverrideDisplayFormatKey;
            defeatShipsObjective.AllowNpcKills = AllowNpcKills;
            defeatShipsObjective.AllowSurrender = AllowSurrender;
            invalid = false;
            return defeatShipsObjective;
        }
    }

    /// <summary>
    /// Registered as the default reader for DefeatShipsObjective, letting one serialized type name
    /// produce either objective class.
    /// </summary>
    [DefaultSerializer]
    public class ProtectShipsDeserializer : IGenericDeserializer
    {
        public bool CanRead(Type type)
        {
            return type == typeof(DefeatShipsObjective);
        }

        public object Read(GenericSerialReader reader, Type type, ProgressTracker progressTracker = null, MemberInfo member = null)
        {
            // Data carrying Invert set to true is read as ProtectShipsObjective; a missing flag
            // defaults to false.
            if (reader.ReadOptionalFromPath("Invert", false))
            {
                return reader.Read<ProtectShipsObjective>();
            }

            // ReadPrimary reads this type directly, so it does not recurse back into this
            // deserializer.
            return reader.Read<DefeatShipsObjective>(ReadFlags.ReadPrimary);
        }
    }

    /// <summary>
    /// Serialized under the TargetShips alias; the list is owned by the objective and its order is
    /// kept for hashing and display.
    /// </summary>
    [Serialize(Alias = "TargetShips")]
    private readonly List<ObjectiveTargetShip> _targetShips;

    public IReadOnlyList<ObjectiveTargetShip> TargetShips => _targetShips;

    /// <summary>
    /// Null means every target must be defeated; each count check falls back to TargetShips.Count.
    /// </summary>
    [Serialize(Optional = true)]
    public int? TargetCount { get; set; }

    [Serialize(Optional = true)]
    public ObjectID? POIDoodadID { get; set; }

    [Serialize(Optional = true)]
    public ObjectID? LandmarkID { get; set; }

    [Serialize(Optional = true)]
    public bool DiscoverPOIWhenActivated { get; set; }

    [Serialize(Optional = true)]
    public TierCombine TierCombineMode { get; set; }

    [Serialize(Optional = true)]
    public int TierOffset { get; set; }

    [Serialize(Optional = true)]
    public bool ListTargetsIndividually { get; set; }

    [Serialize(Optional = true)]
    public string OverrideDisplayFormatKey { get; set; }

    [Serialize(Optional = true)]
    public bool AllowNpcKills { get; set; } = true;


    [Serialize(Optional = true)]
    public bool AllowSurrender { get; set; } = true;


    public override string ScriptTypeName => "DefeatShips";

    /// <summary>
    /// An empty target list is accepted and marks the objective as completed at once; a null list
    /// throws.
    /// </summary>
    public DefeatShipsObjective(List<ObjectiveTargetShip> targetShips)
    {
        if (targetShips == null)
        {
            throw new ArgumentNullException("targetShips");
        }

        _targetShips = targetShips;
        if (targetShips.Count == 0)
        {
            Completion = CompletionState.Completed;
        }
    }

    public override void GetIntegrityHash(IntegrityHash iHash)
    {
        // Fields are hashed in a fixed order, with the list length before its elements. Nullable
        // fields collapse to 0 or default, so a null TargetCount hashes the same as zero.
        base.GetIntegrityHash(iHash);
        _targetShips.Count.GetIntegrityHash(iHash);
        for (int i = 0; i < _targetShips.Count; i++)
        {
            _targetShips[i].GetIntegrityHash(iHash);
        }

        (TargetCount ?? 0).GetIntegrityHash(iHash);
        (POIDoodadID ?? default).GetIntegrityHash(iHash);
        (LandmarkID ?? default).GetIntegrityHash(iHash);
        DiscoverPOIWhenActivated.GetIntegrityHash(iHash);
        TierCombineMode.GetIntegrityHash(iHash);
        TierOffset.GetIntegrityHash(iHash);
        AllowNpcKills.GetIntegrityHash(iHash);
        AllowSurrender.GetIntegrityHash(iHash);
    }

    /// <summary>
    /// Merges every target's tier through CombineTiers using TierCombineMode, then shifts both ends
    /// by TierOffset. For example, a combined 2–4 with an offset of 1 returns 3–5; it returns null
    /// if no target contributed a tier.
    /// </summary>
    public override Range<int>? GetTierRange(SimRoot curSim)
    {
        Range<int>? resTier = null;
        Range<int> tmpRange = default(Range<int>);
        for (int i = 0; i < _targetShips.Count; i++)
        {
            CombineTiers(curSim.Game, ref resTier, _targetShips[i].GetTargetTier(curSim), TierCombineMode, ref tmpRange);
        }

        if (resTier.HasValue)
        {
            Range<int> value = resTier.Value;
            return new Range<int>(value.Min + TierOffset, value.Max + TierOffset);
        }

        return null;
    }

    public override void GetDisplayLines(List<DisplayLine> lines, GameRoot game, CompletionState parentState)
    {
        // One line per target is shown when there is at most one target or individual listing is
        // requested; otherwise a single counted line is built below.
        if (_targetShips.Count <= 1 || ListTargetsIndividually)
        {
            for (int i = 0; i < _targetShips.Count; i++)
            {
                ObjectiveTargetShip target = _targetShips[i];
                var line = default(DisplayLine);
                // The Defeat wording is used when surrender counts, and the Destroy wording
                // otherwise.
                if (AllowSurrender)
                    line.Text = Strings.KeyStringFmt("Objectives/DefeatShipFmt", target.GetXmlTargetName(game.Sim));
                else
                    line.Text = Strings.KeyStringFmt("Objectives/DestroyShipFmt", target.GetXmlTargetName(game.Sim));

                // A target reads as completed if it counts as defeated, in progress while alive,
                // and failed if it died in a way that does not count.
                if (IsDefeated(target))
                {
                    line.State = CompletionState.Completed;
                }
                else if (target.IsAlive)
                {
                    line.State = CompletionState.InProgress;
                }
                else
                {
                    line.State = CompletionState.Failed;
                }

                // The lambdas capture this target so focusing a line acts on its own ship before
                // falling back to the POI or landmark.
                line.CanFocus = (GameRoot g) => CanFocusDisplayLine(g, target);
                line.OnFocused = delegate (GameRoot g)
                {
                    OnDisplayLineFocused(g, target);
                };
                lines.Add(line);
            }

            return;
        }

        var aggregateLine = default(DisplayLine);
        aggregateLine.CanFocus = CanFocusDisplayLine;
        aggregateLine.OnFocused = OnDisplayLineFocused;
        // Example: with 5 targets and TargetCount 3, 2 defeated and 1 alive gives 2 + 1 < 3, so
        // the line shows failed.
        int paramTargetCount = TargetCount ?? _targetShips.Count;
        int defeatedCount = _targetShips.Count((ObjectiveTargetShip s) => IsDefeated(s));
        if (defeatedCount >= paramTargetCount)
        {
            aggregateLine.State = CompletionState.Completed;
        }
        else if (defeatedCount + _targetShips.Count((ObjectiveTargetShip s) => s.IsAlive) < paramTargetCount)
        {
            aggregateLine.State = CompletionState.Failed;
        }
        else
        {
            aggregateLine.State = CompletionState.InProgress;
        }

        ITextProvider textProvider;
        if (OverrideDisplayFormatKey != null)
        {
            using TempDictionary<string, object> args = TempDictionary<string, object>.Alloc();
            // Named arguments such as target_count and target_faction come from GetStringArgs, so
            // an override format key can use them.
            GetStringArgs(args, game);
            textProvider = Strings.KeyStringNamedFmt(OverrideDisplayFormatKey, args);
        }
        else
        {
            textProvider = (AllowSurrender ? Strings.KeyString("Objectives/DefeatShips") : Strings.KeyString("Objectives/DestroyShips"));
        }

        // While the objective has not failed, the text reads as a defeated/required count; once
        // failed, the bare text is shown.
        if (Completion != CompletionState.Failed)
            aggregateLine.Text = Strings.KeyStringFmt("Objectives/CountableFmt", textProvider, defeatedCount, paramTargetCount);
        else
            aggregateLine.Text = textProvider;
        lines.Add(aggregateLine);
    }

    /// <summary>
    /// Skips any target that is dead or surrendered, even by NPC kills, and returns the map node of
    /// the first one still in play, or null.
    /// </summary>
    public override MapNode GetFirstMapNode(GameRoot game)
    {
        for (int i = 0; i < _targetShips.Count; i++)
        {
            if (!IsDefeated(_targetShips[i], forceIncludeNpcKills: true))
            {
                return _targetShips[i].MapNode;
            }
        }

        return null;
    }

    public override Circle? GetAreaLocation(GameRoot game)
    {
        // Once the objective holds a nonzero completion state, it no longer marks an area on the
        // map.
        if (Completion != 0)
        {
            return null;
        }

        Circle value;
        // Visible targets win; then an explored POI, or any POI if auto-discovery is on; then a
        // landmark on radar, drawn as a zero-radius point.
        Circle? circle = _GetTargetsBoundingCircle();
        if (circle.HasValue)
        {
            value = circle.Value;
            return value;
        }

        if (POIDoodadID.HasValue)
        {
            if (game.Sim.Doodads[POIDoodadID.Value] is POIDoodad poi && (poi.IsExplored || DiscoverPOIWhenActivated))
            {
                value = new Circle(poi.WorldLocation, poi.WorldUniformScale);
                return value;
            }
        }

        if (LandmarkID.HasValue)
        {
            Ship ship = game.Sim.Ships[LandmarkID.Value];
            if (ship != null && ship.IsWithinRadarOfLocalPlayer)
            {
                value = new Circle(ship.WorldLocation, 0f);
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Grows a circle to enclose the bounding circle of each target within the local player's
    /// radar, and returns null if none is visible.
    /// </summary>
    private Circle? _GetTargetsBoundingCircle()
    {
        Circle? circle = null;
        for (int i = 0; i < _targetShips.Count; i++)
        {
            Ship targetShip = _targetShips[i].TargetShip;
            if (targetShip != null && targetShip.IsWithinRadarOfLocalPlayer)
            {
                circle = ((!circle.HasValue) ? new Circle?(targetShip.WorldBoundingCircle) : new Circle?(Circle.BoundCircles(circle.Value, targetShip.WorldBoundingCircle)));
            }
        }

        return circle;
    }

    public override bool IsShipAssociated(MetaShip ship)
    {
        // Only an objective in the zero completion state associates ships with itself.
        if (Completion != 0)
        {
            return false;
        }

        for (int i = 0; i < _targetShips.Count; i++)
        {
            // Targets already out of play are no longer associated, so only the remaining ones
            // stay linked to the objective.
            if (!IsDefeated(_targetShips[i], forceIncludeNpcKills: true) && ship == _targetShips[i].TargetMetaShip)
            {
                return true;
            }
        }

        // A null LandmarkID never equals a ship's ID, so without a landmark this check adds
        // nothing.
        if (ship.UniqueID == LandmarkID)
        {
            return true;
        }

        return false;
    }

    public override bool IsPOIAssociated(POIDoodad poi)
    {
        // The POI counts only if it is this objective's POI and the objective is still in the zero
        // completion state.
        if (Completion != 0 || poi.UniqueID != POIDoodadID)
        {
            return false;
        }

        for (int i = 0; i < _targetShips.Count; i++)
        {
            // The POI steps back as soon as any target is on radar, so only one of the POI or the
            // ships represents the objective.
            if (_targetShips[i].TargetShip?.IsWithinRadarOfLocalPlayer ?? false)
            {
                return false;
            }
        }

        return true;
    }

    public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
    {
        base.GetStringArgs(args, game);
        // target_ship is only provided when there is exactly one target.
        if (_targetShips.Count == 1)
        {
            args["target_ship"] = _targetShips[0].GetXmlTargetName(game.Sim);
        }

        int targetCount = TargetCount ?? _targetShips.Count;
        args["target_count"] = targetCount;
        // Required count as a percentage of all targets; for example, TargetCount 3 of 4 ships
        // gives 75.
        args["target_perc"] = (float)targetCount / (float)_targetShips.Count * 100f;
        // Collects each target's original faction and keeps a value only when the distinct set
        // reduces to one faction; otherwise, or when that faction has no rules, target_faction
        // reads as none.
        ID<FactionRules>? id = _targetShips.Select((ObjectiveTargetShip ots) => ots.GetTargetOriginalFaction(game.Sim)).Distinct().SoloOrDefault();
        if (id.HasValue)
        {
            FactionRules factionRules = GameApp.Rules.GetFactionRules(id.Value);
            if (factionRules != null)
            {
                args["target_faction"] = factionRules.NameKey;
                return;
            }
        }

        args["target_faction"] = Strings.GetText("Misc/None");
    }

    public override void GetImplicitFameReward(GameRoot game, Dictionary<int, int> implicitFame)
    {
        // Implicit fame is only granted when every target is required; for example, TargetCount 2
        // of 3 adds nothing.
        int paramTargetedCount = TargetCount ?? _targetShips.Count;
        if (paramTargetedCount < _targetShips.Count)
        {
            return;
        }

        for (int i = 0; i < _targetShips.Count; i++)
        {
            // Gets each target's fame value and allegiance key; targets with zero fame are
            // skipped.
            _targetShips[i].GetTargetFameInfo(game.Sim, out var targetFame, out var targetedAllegiance, true);
            if (targetFame != 0)
            {
                // Fame already granted for this key by earlier targets is added to the player's
                // fame, so several targets of the same allegiance accumulate.
                int count = implicitFame.GetCount(targetedAllegiance);
                int currentFame = ((CareerGameModeManager)game.Mode).PlayerFame + count;
                int cappedFame = Mathx.Min(targetFame + currentFame, targetedAllegiance);
                // Clamped at zero so a target never lowers the accumulated amount, and the
                // dictionary is only written when something is added.
                int addedFame = Mathx.Max(cappedFame - currentFame, 0);
                if (addedFame > 0)
                {
                    implicitFame[targetedAllegiance] = count + addedFame;
                }
            }
        }
    }

    /// <summary>
    /// Adds the allegiance of each target still in play; targets with no allegiance value are
    /// skipped.
    /// </summary>
    public override void GetEnemyAllegiances(SimRoot sim, HashSet<int> enemyAllegiances)
    {
        for (int i = 0; i < _targetShips.Count; i++)
        {
            ObjectiveTargetShip objectiveTargetShip = _targetShips[i];
            if (!IsDefeated(objectiveTargetShip, forceIncludeNpcKills: true) && objectiveTargetShip.GetTargetAllegiance(sim) is int value)
            {
                enemyAllegiances.Add(value);
            }
        }
    }

    public override bool OverridePrereqs(GameRoot game)
    {
        if (base.OverridePrereqs(game))
        {
            return true;
        }

        // Counts defeats with the configured rules, so NPC kills only count when AllowNpcKills is
        // set.
        int defeatedCount = 0;
        foreach (ObjectiveTargetShip targetShip in _targetShips)
        {
            if (IsDefeated(targetShip))
            {
                defeatedCount++;
            }
        }

        int requiredCount = TargetCount ?? _targetShips.Count;
        return defeatedCount >= requiredCount;
    }

    /// <summary>
    /// A single focusable target takes the focus; with several targets, the line focuses the
    /// explored POI or the landmark on radar.
    /// </summary>
    public override bool CanFocusDisplayLine(GameRoot game)
    {
        if (_targetShips.Count != 1 || !_targetShips[0].CanFocus())
        {
            if (POIDoodadID.HasValue)
            {
                if (game.Sim.Doodads[POIDoodadID.Value] is POIDoodad poi && poi.IsExplored)
                {
                    return true;
                }
            }

            if (LandmarkID.HasValue)
            {
                Ship ship = game.Sim.Ships[LandmarkID.Value];
                return ship != null && ship.IsWithinRadarOfLocalPlayer;
            }

            return false;
        }

        return true;
    }

    public override void OnDisplayLineFocused(GameRoot game)
    {
        // Uses the same priority as CanFocusDisplayLine; OnFocused returning false for the lone
        // target falls through to the POI, then the landmark.
        if (_targetShips.Count != 1 || !_targetShips[0].OnFocused())
        {
            if (POIDoodadID.HasValue && game.Sim.Doodads[POIDoodadID.Value] is POIDoodad poi && poi.IsExplored)
            {
                poi.FocusCamera();
            }
            else if (LandmarkID.HasValue)
            {
                Ship ship = game.Sim.Ships[LandmarkID.Value];
                if (ship != null && ship.IsWithinRadarOfLocalPlayer)
                {
                    ship.FocusCamera();
                }
            }
        }
    }

    /// <summary>
    /// Per-target version used by the individual display lines: the target itself first, then the
    /// same POI and landmark fallbacks.
    /// </summary>
    private bool CanFocusDisplayLine(GameRoot game, ObjectiveTargetShip ship)
    {
        if (ship.CanFocus())
        {
            return true;
        }

        if (POIDoodadID.HasValue && game.Sim.Doodads[POIDoodadID.Value] is POIDoodad poi && poi.IsExplored)
        {
            return true;
        }

        if (LandmarkID.HasValue)
        {
            Ship landmarkShip = game.Sim.Ships[LandmarkID.Value];
            return landmarkShip != null && landmarkShip.IsWithinRadarOfLocalPlayer;
        }

        return false;
    }

    protected void OnDisplayLineFocused(GameRoot game, ObjectiveTargetShip ship)
    {
        if (ship.OnFocused())
        {
            return;
        }

        if (POIDoodadID.HasValue && game.Sim.Doodads[POIDoodadID.Value] is POIDoodad poi && poi.IsExplored)
        {
            poi.FocusCamera();
        }
        else if (LandmarkID.HasValue)
        {
            Ship landmarkShip = game.Sim.Ships[LandmarkID.Value];
            if (landmarkShip != null && landmarkShip.IsWithinRadarOfLocalPlayer)
            {
                landmarkShip.FocusCamera();
            }
        }
    }

    protected override void RegisterEvents(GameRoot game, bool isLoading)
    {
        // With auto-discovery, activating the objective reveals its POI, which lets
        // GetAreaLocation use it even while it is unexplored.
        if (DiscoverPOIWhenActivated && POIDoodadID.HasValue && game.Sim != null && game.Sim.Doodads[POIDoodadID.Value] is POIDoodad poi)
        {
            poi.IsUndiscovered = false;
        }

        for (int i = 0; i < _targetShips.Count; i++)
        {
            ObjectiveTargetShip objectiveTargetShip = _targetShips[i];
            // Kills are always tracked; whether they count is decided later in IsDefeated.
            objectiveTargetShip.Killed += OnTargetShipDefeated;
            // Handlers are chosen by AllowSurrender, and UnregisterEvents makes the same choice.
            // Changing that setting while registered would leave a handler attached.
            if (AllowSurrender)
            {
                objectiveTargetShip.Surrendered += OnTargetShipDefeated;
            }
            else
            {
                // When surrender does not count, each target ship that appears has its surrender
                // behavior turned off by OnTargetShipAdded.
                objectiveTargetShip.ShipAdded += OnTargetShipAdded;
            }
        }

        // On fresh activation, a target that is already out of play triggers one evaluation, so
        // earlier losses can complete or fail the objective at once. When loading, this is skipped
        // and the stored state stands.
        if (!isLoading)
        {
            ObjectiveTargetShip defeatedShip = _targetShips.FirstOrDefault((ObjectiveTargetShip s) => IsDefeated(s, forceIncludeNpcKills: true));
            if (defeatedShip != null)
            {
                // A single call is enough, because the handler recounts every target rather than
                // using the sender.
                OnTargetShipDefeated(defeatedShip, EventArgs.Empty);
            }
        }
    }

    protected override void UnregisterEvents(GameRoot game)
    {
        for (int i = 0; i < _targetShips.Count; i++)
        {
            ObjectiveTargetShip objectiveTargetShip = _targetShips[i];
            objectiveTargetShip.Killed -= OnTargetShipDefeated;
            if (AllowSurrender)
            {
                objectiveTargetShip.Surrendered -= OnTargetShipDefeated;
            }
            else
            {
                objectiveTargetShip.ShipAdded -= OnTargetShipAdded;
            }
        }
    }

    /// <summary>
    /// Recounts every target on each event. It completes when enough are defeated, fails when
    /// defeated plus still-in-play targets cannot reach the requirement, and otherwise only
    /// refreshes the display.
    /// </summary>
    private void OnTargetShipDefeated(object sender, EventArgs e)
    {
        int requiredCount = TargetCount ?? _targetShips.Count;
        int defeatedCount = _targetShips.Count((ObjectiveTargetShip s) => IsDefeated(s));
        // Example: 4 targets are required; with NPC kills disallowed, 1 killed by the player, 2 by
        // NPCs and 1 alive give 1 + 1 < 4, so the objective fails.
        if (defeatedCount >= requiredCount)
        {
            Complete();
        }
        else if (defeatedCount + _targetShips.Count((ObjectiveTargetShip s) => !IsDefeated(s, forceIncludeNpcKills: true)) < requiredCount)
        {
            Fail();
        }
        else
        {
            OnDisplayLinesChanged();
        }
    }

    /// <summary>
    /// A surrender counts only when AllowSurrender is set. A death counts if forceIncludeNpcKills
    /// is set, the human player made the kill, or AllowNpcKills is set; a live ship never counts.
    /// </summary>
    private bool IsDefeated(ObjectiveTargetShip ship, bool forceIncludeNpcKills = false)
    {
        if (AllowSurrender && ship.HasSurrendered)
        {
            return true;
        }

        if (!ship.IsAlive)
        {
            return forceIncludeNpcKills || ship.KilledByHumanPlayer || AllowNpcKills;
        }

        return false;
    }

    /// <summary>
    /// When surrender does not count, a newly added target has its AI surrender chance zeroed so it
    /// fights to the end.
    /// </summary>
    private void OnTargetShipAdded(object o, Ship ship)
    {
        if (AllowSurrender)
        {
            return;
        }

        ShipAI ai = ship.AI;
        if (ai != null)
        {
            AIDialogueModule commsModule = ai.GetCommsModule<AIDialogueModule>();
            // Only AI whose dialogue module reports a positive chance to surrender to the player
            // is changed.
            if (commsModule != null && commsModule.GetChanceToSurrenderToPlayer(ai) > 0f)
            {
                if (ai.Parameters != null)
                {
                    ai.Parameters.ChanceToConsiderSurrenderingToPlayer = 0f;
                }
                else
                {
                    // AI without parameters gets a fresh set that carries only the zeroed
                    // surrender chance.
                    ai.Parameters = new AIParameters
                    {
                        ChanceToConsiderSurrenderingToPlayer = 0f
                    };
                }

                // The module flag is also cleared, so the ship stops considering surrender to the
                // player.
                commsModule.WouldConsiderSurrenderingToPlayer = false;
            }
        }
    }

    protected override int GetTypeIntegrityHash()
    {
        return 2386741;
    }
}
