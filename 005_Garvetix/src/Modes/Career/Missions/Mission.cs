/*
 * Models one career mission as a set of objectives plus rewards, and derives the mission's state,
 * text and queries from them. Objectives are attached through AddObjective, which wires their
 * activation, completion, failure and display events back into the mission. The mission becomes
 * Completed once every objective is completed, and Failed once any inactive objective has failed;
 * after that, those checks no longer change it. MissionManager drives activation and tracking
 * through the explicit IMissionMembers methods, and an objective registers game events only while
 * both it and the mission are active. The nested MissionString builds the display text from
 * GetStringArgs and rebuilds it when objective lines change or a language loads.
 */
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Ships;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Garvetix.Resources;
using Halfling.Gui.Components.Text;

using Halfling.Serialization;
using Halfling;
using Halfling.Serialization.Generic;
using Halfling.Gui;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Events;
using Garvetix.Localization;
using Garvetix.Modes.Career.Missions.Objectives;
using Garvetix.Modes.Career.Missions.Rewards;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using Garvetix.Modes.Career.TradeRoutes;
using Halfling.Timing;

namespace Garvetix.Modes.Career.Missions
{
    [ReflectiveSerialization(Explicit = true), TrackMultipleReferences]
    class Mission : MissionList.IMissionMembers,
        MissionManager.IMissionMembers, IGenericSerializable
    {
        /// <summary>
        /// Objectives in insertion order. Every entry has the mission's handlers attached, so
        /// entries must be added and removed only through AddObjective and RemoveObjective.
        /// </summary>
        private readonly List<Objectives.Objective> _objectives = [];
        /// <summary>
        /// Explicit rewards only. Implicit fame reported by objectives is kept apart and merged in
        /// only when displaying or computing sort values.
        /// </summary>
        private readonly List<Reward> _rewards = [];

        /// <summary>
        /// CreationTick stays 0 when the game has no simulation yet. The default id can be replaced
        /// later through SetID.
        /// </summary>
        public Mission(GameRoot game, ID<MissionMetatype> metatypeID, ID<FactionRules>? faction = null, ObjectID id = default)
        {
            Game = game ?? throw new ArgumentNullException(nameof(game));
            MetatypeID = metatypeID;
            Faction = faction;
            MissionID = id;

            if (game.Sim != null)
            {
                CreationTick = game.Sim.Tick;
            }
        }

        /// <summary>
        /// Loading constructor. Game is taken from the surrounding serialization operation, so the
        /// caller must have registered a GameRoot as a custom object there; this mission is
        /// registered too before anything is read. Objectives and rewards are read from the same
        /// paths WriteTo uses and are added through AddObjective and AddReward so their handlers
        /// are wired. IsActive starts false, so no objective registers game events until the
        /// mission is activated.
        /// </summary>
        [GenericConstructor]
        protected Mission(GenericSerialReader reader)
        {
            using (SerialState.BeginOperation())
            {
                SerialState.CurrentOperation.SetCustomObject(this);
                Game = SerialState.CurrentOperation.GetCustomObject<GameRoot>();
                reader.ReflectiveRead(this);

                Objectives.Objective[] objectives = reader.ReadFromPath<Objectives.Objective[]>("Objectives");
                foreach (Objectives.Objective objective in objectives)
                {
                    AddObjective(objective);
                }

                Reward[] rewards = reader.ReadFromPath<Reward[]>("Rewards");
                foreach (Reward reward in rewards)
                {
                    AddReward(reward);
                }
            }
        }

        /// <summary>
        /// Hashes identity, state and then each objective and reward in a fixed order. Each list's
        /// count goes in ahead of its elements, so where objectives end and rewards begin is part
        /// of the hash. A missing faction hashes as its default value, and any change to the order
        /// of these calls changes the result.
        /// </summary>
        public void GetIntegrityHash(IntegrityHash iHash)
        {
            MissionID.GetIntegrityHash(iHash);

            MetatypeID.GetIntegrityHash(iHash);
            Faction.GetValueOrDefault().GetIntegrityHash(iHash);
            IsActive.GetIntegrityHash(iHash);
            Completion.GetIntegrityHash(iHash);

            _objectives.Count.GetIntegrityHash(iHash);
            foreach (Objectives.Objective o in _objectives)
            {
                o.GetIntegrityHash(iHash);
            }

            _rewards.Count.GetIntegrityHash(iHash);
            foreach (Reward r in _rewards)
            {
                r.GetIntegrityHash(iHash);
            }
        }

        /// <summary>
        /// Returns the union of the tier ranges that objectives report; for example, ranges 2..4
        /// and 3..6 give 2..6. Objectives that report null are skipped, and the result is null when
        /// none report. On the first hit, the int.MaxValue and int.MinValue fallbacks let that
        /// objective's range pass through unchanged.
        /// </summary>
        public Range<int>? GetTierRange(SimRoot curSim)
        {
            if (curSim == null) throw new ArgumentNullException(nameof(curSim));

            Range<int>? totalRange = null;
            for (int i = 0; i < _objectives.Count; i++)
            {
                Objective objective = _objectives[i];
                Range<int>? objectiveRange = objective.GetTierRange(curSim);
                if (objectiveRange != null)
                {
                    Range<int> objRange = objectiveRange.Value;
                    totalRange = new Range<int>(
                        Mathx.Min(objRange.Min, totalRange?.Min ?? int.MaxValue),
                        Mathx.Max(objRange.Max, totalRange?.Max ?? int.MinValue));
                }
            }
            return totalRange;
        }


        /// <summary>
        /// The Activated handler is attached before IsActive is checked. An objective that is
        /// already active is therefore registered here, and later changes are caught by the
        /// handler. ObjectiveAdded fires before the display-lines notice, so listeners see the new
        /// objective first.
        /// </summary>
        public void AddObjective(Objectives.Objective o)
        {
            if (o == null) throw new ArgumentNullException(nameof(o));

            _objectives.Add(o);
            o.Activated += OnObjectiveActivated;
            o.Deactivated += OnObjectiveDeactivated;
            if (o.IsActive) OnObjectiveActivated(o, EventArgs.Empty);
            o.Completed += OnObjectiveCompleted;
            o.Failed += OnObjectiveFailed;
            o.DisplayLinesChanged += OnMissionDisplayLinesChanged;

            ObjectiveAdded?.Invoke(this, o);
            ObjectiveDisplayLinesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Teardown runs AddObjective's steps in reverse. The deactivation handler runs while the
        /// objective is still in the list, so its game events are unregistered if the mission is
        /// active, and CheckForFailed then scans the list; the objective being removed is still
        /// active, so it cannot trigger failure.
        /// </summary>
        public void RemoveObjective(Objectives.Objective o)
        {
            if (o == null) throw new ArgumentNullException(nameof(o));

            o.DisplayLinesChanged -= OnMissionDisplayLinesChanged;
            o.Failed -= OnObjectiveFailed;
            o.Completed -= OnObjectiveCompleted;
            if (o.IsActive) OnObjectiveDeactivated(o, EventArgs.Empty);
            o.Deactivated -= OnObjectiveDeactivated;
            o.Activated -= OnObjectiveActivated;
            _objectives.Remove(o);

            ObjectiveRemoved?.Invoke(this, o);
            ObjectiveDisplayLinesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Rewards have no event wiring. Duplicates are allowed, and RemoveReward drops only the
        /// first equal entry.
        /// </summary>
        public void AddReward(Reward r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));

            _rewards.Add(r);
        }

        public void RemoveReward(Reward r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));

            _rewards.Remove(r);
        }

        /// <summary>
        /// Appends, without clearing the list, each objective's lines in order, and passes the
        /// mission's current Completion along to each objective.
        /// </summary>
        public void GetObjectiveDisplayLines(List<Objectives.Objective.DisplayLine> lines)
        {
            if (lines == null) throw new ArgumentNullException(nameof(lines));

            foreach (Objectives.Objective obj in _objectives)
            {
                obj.GetDisplayLines(lines, Game, Completion);
            }
        }

        public void RefreshObjectiveDisplayLines()
        {
            foreach (Objectives.Objective obj in _objectives)
            {
                obj.RefreshDisplayLines(Game);
            }
        }

        /// <summary>
        /// Builds label/content pairs from objectives, then explicit rewards, then leftover
        /// implicit fame. The implicit dictionary maps a fame cap to an amount. An explicit
        /// FameReward removes the entry with its own MaxFame, so it replaces implicit fame with the
        /// same cap. For example, implicit {100: 5, 200: 3} plus an explicit reward capped at 100
        /// leaves only 200: 3 for the final loop.
        /// </summary>
        public void GetRewardDisplayLines(List<(ITextProvider label, ITextProvider content)> lines)
        {
            if (lines == null) throw new ArgumentNullException(nameof(lines));

            using (TempDictionary<int, int> implicitFameReward = TempDictionary<int, int>.Alloc())
            {
                GetImplicitFameReward(implicitFameReward);

                foreach (Objectives.Objective obj in _objectives)
                {
                    obj.GetRewardDisplayLines(lines, Game, implicitFameReward);
                }

                foreach (Reward rew in _rewards)
                {
                    rew.GetDisplayLines(lines, Game, implicitFameReward);
                    if (rew is FameReward explicitFame) implicitFameReward.Remove(explicitFame.MaxFame);
                }

                // show all the implicit Fame that wasn't overwritten with explicit rewards:
                foreach ((int maxFame, int fame) in implicitFameReward)
                {
                    // The shared static reward is reconfigured for each leftover entry and
                    // rendered immediately, so nothing from one entry is needed after its lines
                    // are written.
                    s_implicitFameReward.Fame = fame;
                    s_implicitFameReward.MaxFame = maxFame;
                    s_implicitFameReward.GetDisplayLines(lines, Game);
                }
            }
        }

        /// <summary>
        /// The mission counts as expired as soon as any one objective reports expiry; a mission
        /// with no objectives never expires.
        /// </summary>
        public bool CheckExpired()
        {
            foreach (Objectives.Objective obj in _objectives)
            {
                if (obj.CheckExpired(Game)) return true;
            }
            return false;
        }

        /// <summary>
        /// Only objectives still in the Unknown state are considered. The nearest reported node
        /// wins by strict comparison, so on a tie the earlier objective's node is kept. With no
        /// candidates, the result is null and closestDist stays positive infinity.
        /// </summary>
        public MapNode? GetClosestObjectiveMapNode(out float closestDist)
        {
            MapNode? closestNode = null;
            closestDist = float.PositiveInfinity;
            foreach (Objectives.Objective obj in _objectives)
            {
                if (obj.Completion == CompletionState.Unknown)
                {
                    MapNode? objNode = obj.GetClosestMapNode(Game, out float objDist);
                    if (objNode != null && objDist < closestDist)
                    {
                        closestNode = objNode;
                        closestDist = objDist;
                    }
                }
            }
            return closestNode;
        }

        public float GetDistanceToClosestObjectiveMapNode()
        {
            GetClosestObjectiveMapNode(out float closestDist);
            return closestDist;
        }

        /// <summary>
        /// Measures each objective that has a circular area against every local significant ship
        /// and keeps the smallest gap. A touch or overlap (distance zero or less) returns that
        /// objective at once with distance 0 and skips the rest. Objectives without a circular area
        /// are ignored. For example, gaps of 12 and 5 for two objectives return the second with 5.
        /// </summary>
        public Objectives.Objective? GetClosestObjective(out float closestDist)
        {
            closestDist = float.PositiveInfinity;
            Objectives.Objective? closest = null;

            foreach (Objectives.Objective obj in _objectives)
            {
                if (obj.GetAreaLocation(Game) is Circle wordlBounds)
                {
                    foreach (Ship ship in Game.Sim.Ships.LocalPlayerSignificantShips)
                    {
                        float dist = ship.WorldBoundingCircle.DistanceTo(in wordlBounds);
                        if (dist <= 0f)
                        {
                            closestDist = 0;
                            return obj;
                        }
                        else if (dist < closestDist)
                        {
                            closestDist = dist;
                            closest = obj;
                        }
                    }
                }
            }
            return closest;
        }

        /// <summary>
        /// Returns the smallest remaining time any objective reports, or null when none reports a
        /// time.
        /// </summary>
        public Time? GetTimeRemaining()
        {
            Time? minTime = null;
            foreach (Objectives.Objective obj in _objectives)
            {
                Time? objTime = obj.GetTimeRemaining(Game);
                if (objTime != null)
                {
                    Time time = objTime.Value;
                    if (minTime != null)
                    {
                        Time minTimeVal = minTime.Value;
                        minTime = Mathx.Min(time, minTimeVal);
                    }
                    else
                    {
                        minTime = time;
                    }
                }
            }
            return minTime;
        }

        public float GetDistanceToClosestObjective()
        {
            GetClosestObjective(out float closestDist);
            return closestDist;
        }

        /// <summary>
        /// The mission is prioritized if any single objective asks for it.
        /// </summary>
        public bool PrioritizeOnHud()
        {
            foreach (Objectives.Objective obj in _objectives)
            {
                if (obj.PrioritizeOnHud(Game)) return true;
            }
            return false;
        }

        /// <summary>
        /// Each objective applies the condition and activeOnly itself; the search stops at the
        /// first objective that reports a match.
        /// </summary>
        public bool HasObjective(Predicate<Objectives.Objective>? condition, bool activeOnly = false)
        {
            foreach (Objectives.Objective obj in _objectives)
            {
                if (obj.HasObjective(condition, activeOnly)) return true;
            }
            return false;
        }

        /// <summary>
        /// Appends matches from every objective without clearing the list, so callers can gather
        /// results from several missions into one list.
        /// </summary>
        public void GetObjectives<TObjective>(List<TObjective> objectives,
            Predicate<Objectives.Objective>? condition = null, bool activeOnly = false)
            where TObjective : Objectives.Objective
        {
            foreach (Objectives.Objective obj in _objectives)
            {
                obj.GetObjectives(objectives, condition, activeOnly);
            }
        }

        /// <summary>
        /// Sums implicit fame across all caps and passes the total to each reward's sort value.
        /// Implicit fame affects the result only through what rewards do with that total; for
        /// example, implicit {100: 5, 200: 3} passes 8. With no rewards, the value is 0.
        /// </summary>
        public int GetRewardSortValue(Reward.SortValueType valueType)
        {
            using (TempDictionary<int, int> implicitFame = TempDictionary<int, int>.Alloc())
            {
                GetImplicitFameReward(implicitFame);
                int totalFame = implicitFame.Values.Sum();

                int sortValue = 0;
                foreach (Reward rew in _rewards)
                {
                    sortValue += rew.GetRewardSortValue(valueType, Game, totalFame);
                }
                return sortValue;
            }
        }

        /// <summary>
        /// Besides direct objective links, a ship that is an FTL gate counts when its destination
        /// node is associated with this mission.
        /// </summary>
        public bool IsShipAssociated(MetaShip ship)
        {
            foreach (Objectives.Objective obj in _objectives)
            {
                if (obj.IsShipAssociated(ship)) return true;
            }
            if (MetaFtlGate.GetGate(ship) is MetaFtlGate gate &&
                gate.DestinationNode != null && IsMapNodeAssociated(gate.DestinationNode))
            {
                return true;
            }
            return false;
        }

        public bool IsPOIAssociated(POIDoodad poi)
        {
            foreach (Objectives.Objective obj in _objectives)
            {
                if (obj.IsPOIAssociated(poi)) return true;
            }
            return false;
        }

        public bool IsMapNodeAssociated(MapNode node)
        {
            foreach (Objectives.Objective obj in _objectives)
            {
                if (obj.IsMapNodeAssociated(node)) return true;
            }
            return false;
        }

        /// <summary>
        /// Appends cap-to-amount entries into the caller's dictionary without clearing it; each
        /// objective decides how it merges with entries already there.
        /// </summary>
        public void GetImplicitFameReward(Dictionary<int, int> implicitFame)
        {
            for (int i = 0; i < _objectives.Count; i++)
            {
                _objectives[i].GetImplicitFameReward(Game, implicitFame);
            }
        }

        public void GetEnemyAllegiances(SimRoot sim, HashSet<int> enemyAllegiances)
        {
            for (int i = 0; i < _objectives.Count; i++)
            {
                _objectives[i].GetEnemyAllegiances(sim, enemyAllegiances);
            }
        }

        /// <summary>
        /// Collects enemy allegiance indices from objectives, then adds every faction whose
        /// military or civilian player index is among them. The list is appended to, not cleared,
        /// and nothing is added when no allegiance is found.
        /// </summary>
        public void GetEnemyFactions(SimRoot sim, List<ID<FactionRules>> enemyFactions)
        {
            using (TempHashSet<int> allegiances = TempHashSet<int>.Alloc())
            {
                GetEnemyAllegiances(sim, allegiances);
                if (allegiances.Count > 0)
                {
                    foreach (FactionRules faction in GameApp.Rules.Factions)
                    {
                        if (allegiances.Contains(faction.MilitaryPlayerIndex) ||
                            allegiances.Contains(faction.CivilianPlayerIndex))
                        {
                            enemyFactions.Add(faction.ID);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Acceptance needs either the normal prerequisites or every objective overriding them.
        /// With no objectives the override check passes, so prerequisites never block an empty
        /// mission. For example, fame 40 against FamePrereq 50 fails the prerequisites, but the
        /// mission is still acceptable if every objective overrides. The map-node restriction
        /// applies either way, and a null list allows any node.
        /// </summary>
        public bool CanAccept(SimRoot curSim)
        {
            bool SatisfiesPrereqs()
            {
                CareerGameModeManager gameMode = GameMode;

                if (gameMode.PlayerFame < FamePrereq) return false;
                if (MissionPrereq is ObjectID missionPrereq &&
                    !gameMode.Missions.IsMissionCompleted(missionPrereq))
                {
                    return false;
                }

                // Runs only when ShouldCheckDeliveryCapacity is set; see
                // IsEnoughSpaceForDeliveryMission.
                if (ShouldCheckDeliveryCapacity && !IsEnoughSpaceForDeliveryMission(curSim))
                {
                    return false;
                }
                return true;
            }

            bool OverridePrereqs()
            {
                for (int i = 0; i < _objectives.Count; i++)
                {
                    if (!_objectives[i].OverridePrereqs(Game)) return false;
                }
                return true;
            }

            // Short-circuit: the objectives are asked to override only when the prerequisites
            // fail.
            if (!SatisfiesPrereqs() && !OverridePrereqs()) return false;

            if (AvailableInMapNodes != null && !AvailableInMapNodes.Contains(curSim.MapNode.UniqueID))
            {
                return false;
            }
            return true;
        }

        public GameRoot Game { get; }

        /// <summary>
        /// Objectives and rewards are written under their own paths, which the loading constructor
        /// reads back by these exact names, so the two must stay in step.
        /// </summary>
        void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
        {
            writer.ReflectiveWrite(this);
            writer.WriteToPath("Objectives", _objectives);
            writer.WriteToPath("Rewards", _rewards);
        }

        /// <summary>
        /// Text providers created on first access of Name, Description and NameAndInfo, then reused
        /// for the mission's lifetime.
        /// </summary>
        private ITextProvider? p_name;
        private ITextProvider? p_description;
        private ITextProvider? p_nameAndInfo;

        public event EventHandler<EventArgs>? Completed;
        public event EventHandler<EventArgs>? Failed;
        public event EventHandler<Garvetix.Modes.Career.Missions.Objectives.Objective>? ObjectiveAdded;
        public event EventHandler<Garvetix.Modes.Career.Missions.Objectives.Objective>? ObjectiveRemoved;
        public event EventHandler<EventArgs>? ObjectiveDisplayLinesChanged;
        public event EventHandler<EventArgs>? Tracked;
        public event EventHandler<EventArgs>? Untracked;

        /// <summary>
        /// Throws InvalidCastException if the game's mode is not a CareerGameModeManager.
        /// </summary>
        public CareerGameModeManager GameMode => (CareerGameModeManager)Game.Mode;

        [field: Serialize]
        public ID<MissionMetatype> MetatypeID { get; private set; }

        public MissionMetatype Metatype => GameApp.Rules.CareerMode.MissionMetatypes[MetatypeID];

        [field: Serialize]
        public ObjectID MissionID { get; private set; }

        [field: Serialize(Optional = true)]
        public ID<FactionRules>? Faction { get; set; }

        [field: Serialize(Optional = true)]
        public (ObjectID SourceMapNode, ObjectID BlueprintID)? SpawnedAt { get; set; }

        /// <summary>
        /// Relies on CurrentMapNode being set; the null-forgiving operator suppresses the
        /// compiler's null warning here.
        /// </summary>
        public bool IsLocal => IsMapNodeAssociated(Game.CurrentMapNode!);

        public ITextProvider Name => p_name ??= new MissionString(this, Metatype.NameKey);
        /// <summary>
        /// Null whenever the metatype has no description key; otherwise it is built once and
        /// cached.
        /// </summary>
        public ITextProvider? Description => Metatype.DescriptionKey == null ? null :
            p_description ??= new MissionString(this, Metatype.DescriptionKey);
        /// <summary>
        /// Same key as Name, but the text is prefixed with the faction icon and the tier range.
        /// </summary>
        public ITextProvider NameAndInfo => p_nameAndInfo ??= new MissionString(this,
            Metatype.NameKey, true, true);

        public IReadOnlyList<Garvetix.Modes.Career.Missions.Objectives.Objective> Objectives => _objectives;
        public IReadOnlyList<Reward> Rewards => _rewards;


        private bool p_isActive;
        /// <summary>
        /// A real change registers or unregisters game events for objectives that are themselves
        /// active; objectives that activate later are handled by OnObjectiveActivated. Together
        /// these keep each objective registered exactly while both it and the mission are active.
        /// Setting the current value does nothing, so repeated activation never registers twice.
        /// </summary>
        public bool IsActive
        {
            get => p_isActive;
            private set
            {
                if (value != p_isActive)
                {
                    p_isActive = value;
                    if (p_isActive)
                    {
                        foreach (Objectives.Objective obj in _objectives)
                        {
                            if (obj.IsActive)
                            {
                                ((IObjectiveMembers)obj).RegisterEvents(Game, this);

                            }
                        }
                    }
                    else
                    {
                        foreach (Objectives.Objective obj in _objectives)
                        {
                            if (obj.IsActive)
                            {
                                ((IObjectiveMembers)obj).UnregisterEvents(Game);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Events fire only on an actual change, and only for Completed and Failed; going back to
        /// Unknown raises nothing. CheckForCompleted and CheckForFailed act only from Unknown, so
        /// the first outcome they set is kept.
        /// </summary>
        private CompletionState p_completion = CompletionState.Unknown;
        [Serialize(Optional = true)]
        public CompletionState Completion
        {
            get => p_completion;
            set
            {
                if (value != p_completion)
                {
                    p_completion = value;
                    switch (p_completion)
                    {
                        case CompletionState.Completed: Completed?.Invoke(this, EventArgs.Empty); break;
                        case CompletionState.Failed: Failed?.Invoke(this, EventArgs.Empty); break;
                    }
                }
            }
        }

        public bool IsTracked { get; private set; }

        [field: Serialize(Optional = true)]
        public int CreationTick { get; private set; }

        /// <summary>
        /// The player's fame must be at least this value; the default 0 admits any non-negative
        /// fame.
        /// </summary>
        [field: Serialize(Optional = true)]
        public int FamePrereq { get; set; }

        /// <summary>
        /// When set, the referenced mission must already be completed before this one can be
        /// accepted without overrides.
        /// </summary>
        [field: Serialize(Optional = true)]
        public ObjectID? MissionPrereq { get; set; }

        /// <summary>
        /// Null allows every node; otherwise the current node's UniqueID must appear in the list.
        /// </summary>
        [field: Serialize(Optional = true)]
        public List<ObjectID>? AvailableInMapNodes { get; set; }

        [field: Serialize(Optional = true)]
        public bool ShouldCheckDeliveryCapacity { get; set; }

        /// <summary>
        /// The explicit interface implementations keep these state changes off the public surface;
        /// only code holding the mission as that interface can call them.
        /// </summary>
        void MissionList.IMissionMembers.SetID(ObjectID id)
        {
            MissionID = id;
        }

        void MissionManager.IMissionMembers.OnActivated()
        {
            IsActive = true;
        }

        void MissionManager.IMissionMembers.OnDeactivated()
        {
            IsActive = false;
        }

        /// <summary>
        /// IsTracked is updated before the event is raised, so handlers already see the new state.
        /// </summary>
        void MissionManager.IMissionMembers.OnTracked()
        {
            IsTracked = true;
            Tracked?.Invoke(this, EventArgs.Empty);
        }

        void MissionManager.IMissionMembers.OnUntracked()
        {
            IsTracked = false;
            Untracked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// While the mission is inactive nothing is registered; the IsActive setter registers this
        /// objective later if it is still active then.
        /// </summary>
        private void OnObjectiveActivated(object? sender, EventArgs e)
        {
            if (IsActive)
            {
                Objectives.Objective obj = (Objectives.Objective)sender!;
                ((IObjectiveMembers)obj).RegisterEvents(Game, this);
            }
        }

        /// <summary>
        /// CheckForFailed runs here because a failed objective counts against the mission only once
        /// it is inactive. A failure raised while the objective is still active is therefore picked
        /// up when it deactivates.
        /// </summary>
        private void OnObjectiveDeactivated(object? sender, EventArgs e)
        {
            if (IsActive)
            {
                Objectives.Objective obj = (Objectives.Objective)sender!;
                ((IObjectiveMembers)obj).UnregisterEvents(Game);
            }
            CheckForFailed();
        }

        /// <summary>
        /// Each objective completion rechecks the whole list, since every objective must be
        /// Completed.
        /// </summary>
        private void OnObjectiveCompleted(object? sender, EventArgs e) => CheckForCompleted();
        private void OnObjectiveFailed(object? sender, EventArgs e) => CheckForFailed();
        private void OnMissionDisplayLinesChanged(object? sender, EventArgs e)
        {
            ObjectiveDisplayLinesChanged?.Invoke(this, EventArgs.Empty);
        }

        private void CheckForCompleted()
        {
            if (Completion != CompletionState.Unknown) return;
            foreach (Objectives.Objective obj in _objectives)
            {
                if (obj.Completion != CompletionState.Completed) return;
            }
            Completion = CompletionState.Completed;
        }

        /// <summary>
        /// Needs an objective that is both inactive and Failed; the first such objective sets the
        /// mission to Failed.
        /// </summary>
        private void CheckForFailed()
        {
            if (Completion != CompletionState.Unknown) return;
            foreach (Objectives.Objective obj in _objectives)
            {
                if (!obj.IsActive && obj.Completion == CompletionState.Failed)
                {
                    Completion = CompletionState.Failed;
                    return;
                }
            }
        }

        /// <summary>
        /// Shared by all missions. Its Fame and MaxFame are overwritten before each use in
        /// GetRewardDisplayLines.
        /// </summary>
        private static readonly FameReward s_implicitFameReward = new FameReward(0, int.MaxValue);

        /// <summary>
        /// Fills format arguments: each objective adds its own, then mission_location and
        /// faction_name are assigned, then rewards add theirs. Because the two mission keys are
        /// assigned after the objective loop, they replace any same-named entries objectives wrote.
        /// Missing values fall back to the Misc/Unknown text.
        /// </summary>
        private void GetStringArgs(Dictionary<string, object?> args)
        {
            MapNode? firstNode = null;
            foreach (Objectives.Objective obj in _objectives)
            {
                obj.GetStringArgs(args, Game);
                // ??= stops calling GetFirstMapNode once a node is found, so the location is the
                // first node in list order, while later objectives still contribute arguments.
                firstNode ??= obj.GetFirstMapNode(Game);
            }
            if (firstNode != null)
            {
                args["mission_location"] = firstNode.Name;
            }
            else
            {
                args["mission_location"] = Strings.GetText("Misc/Unknown");
            }

            if (Faction is ID<FactionRules> faction)
            {
                args["faction_name"] = GameApp.Rules.GetFactionRules(faction).NameKey.Text;
            }
            else
            {
                args["faction_name"] = Strings.GetText("Misc/Unknown");
            }

            foreach (Reward rew in _rewards)
            {
                rew.GetStringArgs(args, Game);
            }
        }

        /// <summary>
        /// For each delivery objective, the target ship must have room for the delivery plus
        /// positive station trade demand for the same resource. Objectives are checked in order,
        /// and each one reserves its amount before the next is checked.
        /// </summary>
        private bool IsEnoughSpaceForDeliveryMission(SimRoot curSim)
        {
            CareerSimModeManager curMode = (CareerSimModeManager)curSim.Mode;

            using (TempList<Objectives.Objective> deliveryMissions = TempList<Objectives.Objective>.Alloc())
            {
                GetObjectives(deliveryMissions, o => o is DeliverResourcesObjective);

                using (TempDictionary<ID<ResourceRules>, int> tempResourceStore = TempDictionary<ID<ResourceRules>, int>.Alloc())
                {
                    foreach (Objectives.Objective objective in deliveryMissions)
                    {
                        DeliverResourcesObjective deliveryMission = (DeliverResourcesObjective)objective;

                        int resourcesNeeded = deliveryMission.TargetCount;
                        ID<ResourceRules> resourceType = deliveryMission.ResourceType;
                        foreach (StationResourceRules trade in
                            curMode.SectorType.TradeRoutes.StationResourceTradeDeltas.Where(
                                srr => srr.ResourceType == resourceType))
                        {
                            // Positive DesiredDelta maxima add to the need and negative ones count
                            // as 0. For example, TargetCount 50 with station deltas whose maxima
                            // are 20 and -10 needs 70.
                            resourcesNeeded += Mathx.Max(trade.DesiredDelta.Max, 0);
                        }

                        ObjectiveTargetShip shipSearch = deliveryMission.ToShip;
                        // Objectives without a resolved target ship are skipped and do not block
                        // acceptance.
                        if (shipSearch.TargetShip != null)
                        {
                            // The capacity query receives tempResourceStore, which holds the
                            // amounts already reserved by earlier delivery objectives in this
                            // loop.
                            int space = shipSearch.TargetShip.Resources.GetRemainingCapacity(
                                resourceType, true, true, true, false, true, false, true, tempResourceStore, MPValueType.Confirmed);
                            if (space >= resourcesNeeded)
                            {
                                // Recording the reservation lets a later objective for the same
                                // resource see it. The first objective whose ship lacks space
                                // makes the whole check return false.
                                tempResourceStore.AddCount(resourceType, resourcesNeeded);
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }

                    return true;
                }
            }
        }

        /// <summary>
        /// Text provider whose Text is built from the mission: an optional faction icon, an
        /// optional tier range, a space if either was written, then the localized key formatted
        /// with the mission's string arguments.
        /// </summary>
        private class MissionString : ITextProvider
        {
            private readonly Mission _mission;
            private readonly string _key;
            private readonly bool _prependFaction;
            private readonly bool _prependTier;

            public event EventHandler<ValueChangedEventArgs<string>>? TextChanged;

            public string Text { get; private set; }

            public MissionString(Mission mission, string key, bool prependFaction = false, bool prependTier = false)
            {
                _mission = mission ?? throw new ArgumentNullException(nameof(mission));
                _key = key ?? throw new ArgumentNullException(nameof(key));
                _prependFaction = prependFaction;
                _prependTier = prependTier;

                // Text is rebuilt when a language loads (a weak subscription) and whenever the
                // mission's objective display lines change. The direct call below sets the first
                // Text.
                WeakEventHandler.SubscribeStatic<EventArgs>(typeof(Strings),
                    nameof(Strings.LanguageLoaded), OnRefresh);
                mission.ObjectiveDisplayLinesChanged += OnRefresh;
                OnRefresh(null, EventArgs.Empty);
            }

            public override string ToString()
            {
                return Text;
            }

            /// <summary>
            /// MemberNotNull lets the compiler treat Text as set once the constructor's call
            /// returns. Text starts null and is compared as empty, so an initial empty result
            /// raises no TextChanged; any other change raises it with the old and new strings.
            /// </summary>
            [MemberNotNull(nameof(Text))]
            private void OnRefresh(object? sender, EventArgs e)
            {
                using (TempStringBuilder stringB = TempStringBuilder.Alloc(out StringBuilder sb))
                {
                    if (_prependFaction)
                    {
                        if (_mission.Faction is ID<FactionRules> faction)
                        {
                            sb.Append(GameApp.Rules.GetFactionRules(faction).TextIconXml);
                        }
                    }

                    if (_prependTier)
                    {
                        // Reads Game.Sim as non-null. The tier part is omitted when no objective
                        // reports a tier range.
                        if (_mission.GetTierRange(_mission.Game.Sim!) is Range<int> tierRange)
                        {
                            sb.Append(tierRange.ToXmlTierString());
                        }
                    }

                    if (sb.Length > 0) sb.Append(' ');

                    using (TempDictionary<string, object?> stringArgs = TempDictionary<string, object?>.Alloc())
                    {
                        _mission.GetStringArgs(stringArgs);
                        sb.Append(Strings.NamedFormatText(_key, stringArgs));

                        string oldString = Text ?? "";
                        Text = sb.ToString();
                        if (oldString != Text)
                        {
                            TextChanged?.Invoke(this, new ValueChangedEventArgs<string>(oldString, Text));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Implemented by objectives. The mission casts each objective to this interface, so an
        /// objective that does not implement it throws InvalidCastException when registration is
        /// needed. Registering receives the mission, while unregistering needs only the game.
        /// </summary>
        public interface IObjectiveMembers
        {
            void RegisterEvents(GameRoot game, Mission m);
            void UnregisterEvents(GameRoot game);
        }
    }
}
