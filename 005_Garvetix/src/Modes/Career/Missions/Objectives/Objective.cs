/*
 * Defines the abstract base for career mission objectives. It holds serialized active and
 * completion state plus an optional reward list, and raises events whenever either state actually
 * changes. A mission attaches it through the explicit IObjectiveMembers methods, which set Mission
 * before the overridable RegisterEvents hook runs and clear it after UnregisterEvents, so Mission
 * is non-null only while registered. Subclasses end the objective through Complete or Fail, and
 * Complete also grants every reward when registered. Most queries are virtual with inert defaults
 * such as null, false or no lines, and CombineTiers lets subclasses merge tier ranges gathered
 * from several sources.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Modes.Career.Missions.Rewards;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Text;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace Garvetix.Modes.Career.Missions.Objectives;

[ReflectiveSerialization(Explicit = true), SerialBaseType(Explicit = true, ValueFieldName = "")]
internal abstract class Objective : Mission.IObjectiveMembers, IGenericSerializable
{
    /// <summary>
    /// Modes for CombineTiers: Range widens to the union of both ranges, Max takes the larger value
    /// of each bound, ValueSum adds per-tier values and converts the total back to tiers, and None
    /// leaves the existing range untouched.
    /// </summary>
    public enum TierCombine
    {
        Range,
        Max,
        ValueSum,
        None
    }

    /// <summary>
    /// One row of objective text with its completion state; CanFocus and OnFocused are callbacks
    /// that receive the GameRoot.
    /// </summary>
    public struct DisplayLine
    {
        public ITextProvider Text;

        public CompletionState State;

        public Func<GameRoot, bool> CanFocus;

        public Action<GameRoot> OnFocused;
    }

    /// <summary>
    /// Starts true, so a newly constructed objective is active until Complete, Fail or a subclass
    /// clears it.
    /// </summary>
    [SerializeAttribute(Alias = "IsActive", Optional = true)]
    private bool p_isActive = true;

    /// <summary>
    /// Stays null until the first AddReward, so anything reading Rewards must handle null.
    /// </summary>
    [SerializeAttribute(Optional = true, Alias = "Rewards")]
    private List<Reward> _rewards;

    [SerializeAttribute(Alias = "Completion", Optional = true)]
    private CompletionState p_completion;

    public abstract string ScriptTypeName { get; }

    public event EventHandler<EventArgs> Activated;

    public event EventHandler<EventArgs> Deactivated;

    public event EventHandler<EventArgs> Completed;

    public event EventHandler<EventArgs> Failed;

    public event EventHandler<EventArgs> DisplayLinesChanged;

    public Mission Mission { get; private set; }

    [MemberNotNullWhen(true, "Mission")]
    public bool IsRegistered
    {
        [MemberNotNullWhen(true, "Mission")]
        get
        {
            return Mission != null;
        }
    }

    public bool DisplayLineDisabled { get; set; }

    public bool IsActive
    {
        get
        {
            return p_isActive;
        }
        protected set
        {
            // Events fire only on a real change, so assigning the current value again raises
            // nothing.
            if (value != p_isActive)
            {
                p_isActive = value;
                if (p_isActive)
                {
                    this.Activated?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    this.Deactivated?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }

    public CompletionState Completion
    {
        get
        {
            return p_completion;
        }
        protected set
        {
            if (value != p_completion)
            {
                p_completion = value;
                // Only Completed and Failed raise an event; moving to any other state changes the
                // value silently.
                switch (p_completion)
                {
                    case CompletionState.Completed:
                        this.Completed?.Invoke(this, EventArgs.Empty);
                        break;
                    case CompletionState.Failed:
                        this.Failed?.Invoke(this, EventArgs.Empty);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Returns null rather than an empty list when no reward was ever added.
    /// </summary>
    public IReadOnlyList<Reward> Rewards
    {
        get
        {
            return _rewards;
        }
    }

    public void AddReward(Reward r)
    {
        if (r == null)
        {
            throw new ArgumentNullException("r");
        }
        if (_rewards == null)
        {
            _rewards = new List<Reward>();
        }
        _rewards.Add(r);
    }

    public void RemoveReward(Reward r)
    {
        if (r == null)
        {
            throw new ArgumentNullException("r");
        }
        // Removing from a null list, or removing a reward that is not present, does nothing.
        _rewards?.Remove(r);
    }

    /// <summary>
    /// Feeds the subclass type code, then the active flag, then the completion state into the hash;
    /// overrides can append their own state.
    /// </summary>
    public virtual void GetIntegrityHash(IntegrityHash iHash)
    {
        GetTypeIntegrityHash().GetIntegrityHash(iHash);
        IsActive.GetIntegrityHash(iHash);
        Completion.GetIntegrityHash(iHash);
    }

    public virtual void GetDisplayLinesImpl(List<DisplayLine> lines, GameRoot game, CompletionState parentState)
    {
    }

    /// <summary>
    /// The DisplayLineDisabled check lives here, so subclasses add rows in GetDisplayLinesImpl and
    /// the flag is honoured without each override repeating it.
    /// </summary>
    public virtual void GetDisplayLines(List<DisplayLine> lines, GameRoot game, CompletionState parentState)
    {
        if (!DisplayLineDisabled)
        {
            GetDisplayLinesImpl(lines, game, parentState);
        }
    }

    public virtual void RefreshDisplayLines(GameRoot game)
    {
    }

    /// <summary>
    /// Appends each reward's label and text pairs in list order. When implicitFame is given, each
    /// fame reward removes the entry keyed by its MaxFame after its own lines are produced, so that
    /// key is gone for rewards processed later and for the caller.
    /// </summary>
    public virtual void GetRewardDisplayLines(List<(ITextProvider label, ITextProvider reward)> lines, GameRoot game, Dictionary<int, int> implicitFame = null)
    {
        if (_rewards != null)
        {
            foreach (Reward r in _rewards)
            {
                r.GetDisplayLines(lines, game, implicitFame);
                FameReward fameRwd = r as FameReward;
                if (fameRwd != null)
                {
                    implicitFame?.Remove(fameRwd.MaxFame);
                }
            }
        }
    }

    public virtual bool CanFocusDisplayLine(GameRoot game)
    {
        return false;
    }

    public virtual void OnDisplayLineFocused(GameRoot game)
    {
    }

    public virtual Time? GetTimeRemaining(GameRoot game)
    {
        return null;
    }

    /// <summary>
    /// By default an objective counts as expired exactly when it has failed.
    /// </summary>
    public virtual bool CheckExpired(GameRoot game)
    {
        return Completion == CompletionState.Failed;
    }

    public virtual MapNode GetFirstMapNode(GameRoot game)
    {
        return null;
    }

    /// <summary>
    /// Measures the map distance to the first map node, skipping inaccessible nodes; with no node
    /// the distance is positive infinity, which compares greater than any finite distance.
    /// </summary>
    public virtual MapNode GetClosestMapNode(GameRoot game, out float closestDist)
    {
        MapNode mapNode = GetFirstMapNode(game);
        closestDist = ((mapNode != null) ? game.Map.Nodes.FindDistanceTo(mapNode, ignoreInaccessible: true) : float.PositiveInfinity);
        return mapNode;
    }

    public virtual Circle? GetAreaLocation(GameRoot game)
    {
        return null;
    }

    public virtual bool PrioritizeOnHud(GameRoot game)
    {
        return false;
    }

    public virtual bool IsShipAssociated(MetaShip ship)
    {
        return false;
    }

    public virtual bool IsPOIAssociated(POIDoodad poi)
    {
        return false;
    }

    /// <summary>
    /// Looks up the first node through the candidate node's own game and compares the two.
    /// </summary>
    public virtual bool IsMapNodeAssociated(MapNode node)
    {
        return GetFirstMapNode(node.Game) == node;
    }

    public virtual void GetStringArgs(Dictionary<string, object> args, GameRoot game)
    {
    }

    public virtual void GetImplicitFameReward(GameRoot game, Dictionary<int, int> implicitFame)
    {
    }

    public virtual void GetEnemyAllegiances(SimRoot sim, HashSet<int> enemyAllegiances)
    {
    }

    public virtual void WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, MemberInfo member)
    {
        writer.ReflectiveWrite(this, progressTracker, member);
    }

    /// <summary>
    /// A single objective tests only itself; activeOnly has no effect here.
    /// </summary>
    public virtual bool HasObjective(Predicate<Objective> condition, bool activeOnly = false)
    {
        return condition(this);
    }

    /// <summary>
    /// Adds this objective only if it is a TObjective and passes the condition; a null condition
    /// accepts every type match.
    /// </summary>
    public virtual void GetObjectives<TObjective>(List<TObjective> objectives, Predicate<Objective> condition = null, bool activeOnly = false) where TObjective : Objective
    {
        TObjective objective = this as TObjective;
        if (objective != null && (condition == null || condition(objective)))
        {
            objectives.Add(objective);
        }
    }

    /// <summary>
    /// By default a completed objective lets its dependants bypass their prerequisites.
    /// </summary>
    public virtual bool OverridePrereqs(GameRoot game)
    {
        return Completion == CompletionState.Completed;
    }

    void Mission.IObjectiveMembers.RegisterEvents(GameRoot game, Mission m)
    {
        // Mission is set first so RegisterEvents overrides can reach it; isLoading is true
        // whenever a serialization operation is in progress.
        Mission = m;
        this.RegisterEvents(game, SerialState.CurrentOperation != null);
    }

    void Mission.IObjectiveMembers.UnregisterEvents(GameRoot game)
    {
        // The hook runs before Mission is cleared so overrides can still use it while unhooking.
        this.UnregisterEvents(game);
        Mission = null;
    }

    protected virtual void RegisterEvents(GameRoot game, bool isLoading)
    {
    }

    protected virtual void UnregisterEvents(GameRoot game)
    {
    }

    protected void OnDisplayLinesChanged()
    {
        this.DisplayLinesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Order of effects: IsActive becomes false (Deactivated fires), then Completed fires, then
    /// DisplayLinesChanged, and only then are rewards given. Rewards need Mission.Game, so an
    /// unregistered objective completes without granting them.
    /// </summary>
    protected virtual void Complete()
    {
        IsActive = false;
        Completion = CompletionState.Completed;
        OnDisplayLinesChanged();
        if (_rewards != null && Mission != null)
        {
            foreach (Reward reward in _rewards)
            {
                reward.GiveReward(Mission.Game);
            }
        }
    }

    /// <summary>
    /// Same sequence as Complete, raising Failed instead of Completed, with no rewards.
    /// </summary>
    protected virtual void Fail()
    {
        IsActive = false;
        Completion = CompletionState.Failed;
        OnDisplayLinesChanged();
    }

    /// <summary>
    /// Folds newTierRange into existingTierRange. A null new range or None mode changes nothing.
    /// The first range seen is adopted as is, and under ValueSum its values also seed
    /// valueAccumulator. Example: existing 2..3 and new 1..2 give 1..3 under Range and 2..3 under
    /// Max.
    /// </summary>
    protected void CombineTiers(GameRoot game, ref Range<int>? existingTierRange, Range<int>? newTierRange, TierCombine mode, ref Range<int> valueAccumulator)
    {
        Range<int> newTier;
        if (!newTierRange.HasValue || mode == TierCombine.None)
        {
            return;
        }
        newTier = newTierRange.GetValueOrDefault();
        if (!existingTierRange.HasValue)
        {
            existingTierRange = newTierRange;
            if (mode == TierCombine.ValueSum)
            {
                if (!(game.Mode is CareerGameModeManager careerGameModeManager))
                {
                    throw new InvalidOperationException("Cannot combine tiers using ValueSum when not in career mode.");
                }
                int overhead = careerGameModeManager.Rules.Gui.TierValueCombineOverhead;
                // Tiers are 1-based, so tier t reads TierValueMaximums[t - 1]. The overhead is
                // subtracted for each contribution and added back once when converting to a tier.
                valueAccumulator.Min += (careerGameModeManager.Rules.Gui.TierValueMaximums[newTier.Min - 1] - overhead);
                valueAccumulator.Max += (careerGameModeManager.Rules.Gui.TierValueMaximums[newTier.Max - 1] - overhead);
            }
            return;
        }
        Range<int> oldTier = existingTierRange.GetValueOrDefault();
        switch (mode)
        {
            case TierCombine.Range:
                // Union of the two ranges: lowest minimum, highest maximum.
                existingTierRange = new Range<int>(Mathx.Min(oldTier.Min, newTier.Min), Mathx.Max(oldTier.Max, newTier.Max));
                break;
            case TierCombine.Max:
                // Both bounds take the larger value, so the combined range never drops below
                // either input.
                existingTierRange = new Range<int>(Mathx.Max(oldTier.Min, newTier.Min), Mathx.Max(oldTier.Max, newTier.Max));
                break;
            case TierCombine.ValueSum:
                {
                    if (!(game.Mode is CareerGameModeManager careerGameModeManager))
                    {
                        throw new InvalidOperationException("Cannot combine tiers using ValueSum when not in career mode.");
                    }
                    int overhead = careerGameModeManager.Rules.Gui.TierValueCombineOverhead;
                    valueAccumulator.Min += (careerGameModeManager.Rules.Gui.TierValueMaximums[newTier.Min - 1] - overhead);
                    valueAccumulator.Max += (careerGameModeManager.Rules.Gui.TierValueMaximums[newTier.Max - 1] - overhead);
                    // Example: with overhead 10 and a tier-1 value of 50, two tier-1 ranges
                    // accumulate 40 + 40 = 80, and the tier is estimated from 90 rather than from
                    // 100, so the overhead counts only once.
                    existingTierRange = new Range<int>(careerGameModeManager.GetEstimatedTier(valueAccumulator.Min + overhead), careerGameModeManager.GetEstimatedTier(valueAccumulator.Max + overhead));
                    break;
                }
            default:
                // Only reached for a value outside the declared enum members.
                throw new ArgumentOutOfRangeException("mode", mode, null);
        }
    }

    protected abstract int GetTypeIntegrityHash();

    /// <summary>
    /// Null means the objective has no tier; ObjectiveSpawner passes this range to each reward
    /// spawner.
    /// </summary>
    public abstract Range<int>? GetTierRange(SimRoot curSim);
}
