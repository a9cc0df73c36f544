/*
 * Groups several child objectives into one objective that finishes according to how many of them
 * complete or fail. Most queries, such as display lines, map nodes, timers, associations and
 * rewards, are answered by looping over the children and either merging their answers or returning
 * the first hit. Once a mission owns this objective, each child is registered with that mission
 * and its Completed and Failed events feed back into the two handlers that decide this objective's
 * state. RegisterEvents first subscribes every child and then, except while loading, replays each
 * child's current state so results reached earlier are counted. The nested Spawner builds the
 * children from their own spawners and copies its settings onto the new objective.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Generators.Simulation;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Gui.Components.Text;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes.Career.Missions.Objectives
{
	// Succeeds when all child objectives are complete, in any order, or when NumRequiredToComplete of them are.
	// Fails when a child objective fails and too few of the rest can still complete.
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName="AnyOrder")]
	class AnyOrderObjective : Objective
	{
		[Serialize(Alias="SubObjectives", Read=false)] // We have custom code below
		private readonly List<Objective> _subObjectives = new List<Objective>();
		public IReadOnlyList<Objective> SubObjectives { get { return _subObjectives; } }

		[Serialize(Optional=true)]
		public TierCombine TierCombineMode { get; set; }
        [Serialize(Optional=true)]
        public int TierOffset { get; set; } = 0;
        /// <summary>
        /// When null, every child must complete and any single failure fails the whole objective.
        /// When set to N, it completes once at least N children are Completed, and fails as soon as
        /// fewer than N non-failed children remain; with 4 children and N = 3, the second failure
        /// leaves 2 &lt; 3 and triggers Fail.
        /// </summary>
        [Serialize(Optional = true)]
        public int? NumRequiredToComplete
        {
            get;
            set;
        }
        /// <summary>
        /// When set, this one localized line replaces all of the children's display lines.
        /// </summary>
        [Serialize(Optional = true)]
        public string OverrideDisplayFormatKey
        {
            get;
            set;
        }

        public override string ScriptTypeName
        {
			get { return "AnyOrder"; }
		}

		/// <summary>
		/// Null entries are skipped. With no children left, no child event could ever complete the
		/// objective, so it is marked Completed at once.
		/// </summary>
		public AnyOrderObjective(IEnumerable<Objective> subObjectives)
		{
            if (subObjectives == null)
                throw new ArgumentNullException(nameof(subObjectives));

            foreach (var o in subObjectives)
            {
                if (o != null)
                    AddSubObjective(o);
            }

            if (_subObjectives.Count == 0)
                Completion = CompletionState.Completed;
        }

		/// <summary>
		/// The reflective read fills the attributed properties and skips SubObjectives. The
		/// children are then read by hand and passed through AddSubObjective, so each one gets the
		/// display-change handler and, if a mission is already set, is registered.
		/// </summary>
		[GenericConstructor]
		protected AnyOrderObjective(GenericSerialReader reader)
		{
			reader.ReflectiveRead(this);

			var subObjectives = reader.ReadFromPath<List<Objective>>("SubObjectives");
			foreach (var o in subObjectives)
				AddSubObjective(o);
		}

		/// <summary>
		/// Each child's range is folded into toRet by CombineTiers under TierCombineMode, and
		/// curTierRange carries running state between calls. The offset then moves both ends: a
		/// combined [2,4] with TierOffset 1 gives [3,5]. With no children the loop never runs and
		/// the result is null.
		/// </summary>
		public override Range<int>? GetTierRange(SimRoot curSim)
		{
			Range<int>? toRet = null;
			Range<int> curTierRange = default;
			for (int i = 0; i < _subObjectives.Count; ++i)
				CombineTiers(curSim.Game, ref toRet, _subObjectives[i].GetTierRange(curSim), TierCombineMode, ref curTierRange);

			if (toRet.HasValue)
            {
                var r = toRet.Value;
				return new Range<int>(r.Min + TierOffset, r.Max + TierOffset);
            }
            else
				return null;
		}

		/// <summary>
		/// If the objective is already attached to a mission, the new child is registered at once.
		/// A child that has already failed is evaluated immediately instead of waiting for an
		/// event. A child that is already completed is not evaluated here.
		/// </summary>
		public void AddSubObjective(Objective o)
		{
			if (o == null)
				throw new ArgumentNullException(nameof(o));

			_subObjectives.Add(o);
			if (Mission != null)
			{
				RegisterSubObjective(o);
				if (o.Completion == CompletionState.Failed)
					OnSubObjectiveFailed(o, EventArgs.Empty);
			}
			o.DisplayLinesChanged += OnSubObjectiveDisplayLinesChanged;
		}

		/// <summary>
		/// Throws when the objective is not a child. Unregistration mirrors AddSubObjective and
		/// happens only while a mission is set. Completion is not re-evaluated after the removal.
		/// </summary>
		public void RemoveSubObjective(Objective o)
		{
			if (o == null)
				throw new ArgumentNullException(nameof(o));

			int index = _subObjectives.IndexOf(o);
			if (index < 0)
				throw new InvalidOperationException("The specified Objective was not a sub-objective of this SequentialObjective.");

			_subObjectives.RemoveAt(index);
			if (Mission != null)
				UnregisterSubObjective(o);
			o.DisplayLinesChanged -= OnSubObjectiveDisplayLinesChanged;
		}

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			_subObjectives.Count.GetIntegrityHash(iHash);
			for (int i = 0; i < _subObjectives.Count; i++)
				_subObjectives[i].GetIntegrityHash(iHash);
			TierCombineMode.GetIntegrityHash(iHash);
			TierOffset.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// Children receive this objective's Completion as their parentState, so their lines can
		/// reflect the group's outcome.
		/// </summary>
		public override void GetDisplayLines(List<DisplayLine> lines, GameRoot game, CompletionState parentState)
		{
            if(OverrideDisplayFormatKey != null)
            {
                DisplayLine dl = new()
                {
                    Text = Localization.Strings.KeyString(OverrideDisplayFormatKey),
                    CanFocus = CanFocusDisplayLine,
                    OnFocused = OnDisplayLineFocused,
                    State = Completion
                };
                lines.Add(dl);
            }
            else
            {
                for (int i = 0; i < _subObjectives.Count; i++)
                    _subObjectives[i].GetDisplayLines(lines, game, Completion);
            }
		}

		/// <summary>
		/// Only children still in the Unknown state can make the group focusable.
		/// </summary>
		public override bool CanFocusDisplayLine(GameRoot game)
		{
			for (int i = 0; i < _subObjectives.Count; i++)
			{
				var s = _subObjectives[i];
				if (s.Completion == CompletionState.Unknown && s.CanFocusDisplayLine(game))
					return true;
			}
			return false;
		}
		/// <summary>
		/// Focuses the first unfinished, focusable child in list order, using the same test as
		/// CanFocusDisplayLine.
		/// </summary>
		public override void OnDisplayLineFocused(GameRoot game)
		{
			for (int i = 0; i < _subObjectives.Count; i++)
			{
				if (_subObjectives[i].CanFocusDisplayLine(game)
					&& _subObjectives[i].Completion == CompletionState.Unknown)
				{
					_subObjectives[i].OnDisplayLineFocused(game);
					break;
				}
			}
		}

		public override void RefreshDisplayLines(GameRoot game)
		{
            for (int i = 0; i < _subObjectives.Count; i++)
                _subObjectives[i].RefreshDisplayLines(game);
		}

		/// <summary>
		/// The children's reward lines come before this objective's own lines.
		/// </summary>
		public override void GetRewardDisplayLines(List<(ITextProvider label, ITextProvider reward)> lines, GameRoot game, Dictionary<int, int> implicitFame = null)
		{
			for (int i = 0; i < _subObjectives.Count; i++)
				_subObjectives[i].GetRewardDisplayLines(lines, game, implicitFame);
			base.GetRewardDisplayLines(lines, game, implicitFame);
		}

        /// <summary>
        /// Returns the smallest time remaining among the children that report one, compared through
        /// float. Children without a timer are ignored, and the result is null when none of them
        /// has one.
        /// </summary>
        public override Halfling.Timing.Time? GetTimeRemaining(GameRoot game)
		{
            Halfling.Timing.Time? toRet = null;
            foreach (Objective o in _subObjectives)
            {
                Halfling.Timing.Time? thisTime = o.GetTimeRemaining(game);
                if (thisTime.HasValue)
                {
                    if (toRet.HasValue)
					{
						var thisTimeVal = thisTime.GetValueOrDefault();
						var toRetVal = toRet.GetValueOrDefault();
						toRet = (Halfling.Timing.Time)Halfling.Mathx.Min((float)thisTimeVal, (float)toRetVal);
					}
					else
						toRet = thisTime;
				}
            }
            return toRet;
        }

		/// <summary>
		/// The group expires as soon as any single child reports that it has expired.
		/// </summary>
		public override bool CheckExpired(GameRoot game)
		{
			for(int i = 0; i < _subObjectives.Count; i++)
			{
				if(_subObjectives[i].CheckExpired(game))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the first non-null node in list order, not the nearest one.
		/// </summary>
		public override MapNode GetFirstMapNode(GameRoot game)
		{
			for (int i = 0; i < _subObjectives.Count; i++)
			{
				var node = _subObjectives[i].GetFirstMapNode(game);
				if (node != null)
					return node;
			}
			return null;
		}
		/// <summary>
		/// Keeps the node with the strictly smallest distance. If no child returns a node, the
		/// result is null and closestDist stays at positive infinity.
		/// </summary>
		public override MapNode GetClosestMapNode(GameRoot game, out float closestDist)
		{
			MapNode closestNode = null;
			closestDist = float.PositiveInfinity;
			for (int i = 0; i < _subObjectives.Count; i++)
			{
				float thisDist;
				var node = _subObjectives[i].GetClosestMapNode(game, out thisDist);
				if (node != null && thisDist < closestDist)
				{
					closestNode = node;
					closestDist = thisDist;
				}
			}
			return closestNode;
		}
		public override Circle? GetAreaLocation(GameRoot game)
		{
			for (int i = 0; i < _subObjectives.Count; i++)
			{
				var o = _subObjectives[i];
				var loc = o.GetAreaLocation(game);
				if (loc != null)
				{
					Circle theLoc = (Circle)loc;
                    return theLoc;
				}
			}
            return null;
		}
		public override bool PrioritizeOnHud(GameRoot game)
		{
			for (int i = 0; i < _subObjectives.Count; i++)
			{
				var o = _subObjectives[i];
				if (o.PrioritizeOnHud(game))
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Ship, POI and map node associations come only from children that are still unfinished.
		/// </summary>
		public override bool IsShipAssociated(MetaShip ship)
		{
			for (int i = 0; i < _subObjectives.Count; i++)
			{
				var o = _subObjectives[i];
				if (o.Completion == CompletionState.Unknown && o.IsShipAssociated(ship))
					return true;
			}
			return false;
		}
		public override bool IsPOIAssociated(POIDoodad poi)
		{
			for (int i = 0; i < _subObjectives.Count; i++)
			{
				var o = _subObjectives[i];
				if (o.Completion == CompletionState.Unknown && o.IsPOIAssociated(poi))
					return true;
			}
			return false;
		}
		public override bool IsMapNodeAssociated(MapNode node)
		{
			for (int i = 0; i < _subObjectives.Count; i++)
			{
				var o = _subObjectives[i];
				if (o.Completion == CompletionState.Unknown && o.IsMapNodeAssociated(node))
					return true;
			}
			return false;
		}

		public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
		{
			for (int i = 0; i < _subObjectives.Count; i++)
				_subObjectives[i].GetStringArgs(args, game);
		}

		public override void GetImplicitFameReward(GameRoot game, Dictionary<int, int> implicitFame)
		{
			for (int i = 0; i < _subObjectives.Count; i++)
				_subObjectives[i].GetImplicitFameReward(game, implicitFame);
		}

		public override void GetEnemyAllegiances(SimRoot sim, HashSet<int> enemyAllegiances)
		{
			for (int i = 0; i < _subObjectives.Count; i++)
				_subObjectives[i].GetEnemyAllegiances(sim, enemyAllegiances);
		}

		public override bool HasObjective(Predicate<Objective> condition, bool activeOnly = false)
		{
			if (base.HasObjective(condition, activeOnly))
				return true;
			for (int i = 0; i < _subObjectives.Count; i++)
			{
				if (_subObjectives[i].HasObjective(condition, activeOnly))
					return true;
			}
			return false;
		}
		public override void GetObjectives<TObjective>(List<TObjective> objectives, Predicate<Objective> condition = null, bool activeOnly = false)
		{
			base.GetObjectives(objectives, condition, activeOnly);
			for (int i = 0; i < _subObjectives.Count; i++)
				_subObjectives[i].GetObjectives(objectives, condition, activeOnly);
		}

		/// <summary>
		/// This is true if the base check passes. Otherwise every child must override, so an empty
		/// list also gives true.
		/// </summary>
		public override bool OverridePrereqs(GameRoot game)
		{
			if (base.OverridePrereqs(game))
                return true;
			for (int i = 0; i < _subObjectives.Count; i++)
			{
				if (!_subObjectives[i].OverridePrereqs(game))
					return false;
			}
			return true;
		}

		/// <summary>
		/// All children are subscribed before any state is replayed. When not loading, children
		/// that are already Completed or Failed are run through the handlers, so results reached
		/// before registration count. While loading, these stored states are not replayed.
		/// </summary>
		protected override void RegisterEvents(GameRoot game, bool isLoading)
		{
			for (int i = 0; i < _subObjectives.Count; ++i)
			{
				var so = _subObjectives[i];
				RegisterSubObjective(so);
			}

			if (!isLoading)
			{
				for (int i = 0; i < _subObjectives.Count; ++i)
				{
					var so = _subObjectives[i];
					if (so.Completion == CompletionState.Completed)
						OnSubObjectiveCompleted(so, EventArgs.Empty);
					else if (so.Completion == CompletionState.Failed)
						OnSubObjectiveFailed(so, EventArgs.Empty);
				}
			}
		}

		protected override void UnregisterEvents(GameRoot game)
		{
			for (int i = 0; i < _subObjectives.Count; ++i)
				UnregisterSubObjective(_subObjectives[i]);
		}

		/// <summary>
		/// This uses Mission.Game, so it may only be called once Mission is set, which both callers
		/// check or assume.
		/// </summary>
		private void RegisterSubObjective(Objective o)
		{
			((Mission.IObjectiveMembers)o).RegisterEvents(Mission.Game, Mission);
			o.Completed += OnSubObjectiveCompleted;
			o.Failed += OnSubObjectiveFailed;
		}
		private void UnregisterSubObjective(Objective o)
		{
			o.Completed -= OnSubObjectiveCompleted;
			o.Failed -= OnSubObjectiveFailed;
			((Mission.IObjectiveMembers)o).UnregisterEvents(Mission.Game);
		}

		/// <summary>
		/// Completion is recounted from every child's state rather than from the sender. For
		/// example, with 3 children and N = 2, the second Completed child triggers Complete.
		/// </summary>
		private void OnSubObjectiveCompleted(object sender, EventArgs e)
		{
            if (NumRequiredToComplete.HasValue)
            {
                if (_subObjectives.Count(o => o.Completion == CompletionState.Completed) >= NumRequiredToComplete!.Value)
                {
                    Complete();
                }
            }
			else if (_subObjectives.All(o => o.Completion == CompletionState.Completed))
			{
				Complete();
			}
		}
		/// <summary>
		/// Without NumRequiredToComplete, any child failure fails the group. With it, failure waits
		/// until too few children can still succeed.
		/// </summary>
		private void OnSubObjectiveFailed(object sender, EventArgs e)
		{
            if (NumRequiredToComplete.HasValue)
            {
                if (_subObjectives.Count(o => o.Completion != CompletionState.Failed) < NumRequiredToComplete!.Value)
                {
                    Fail();
                }
            }
            else
            {
                Fail();
            }
        }
		/// <summary>
		/// Passes a child's display change upward so the group's own listeners refresh.
		/// </summary>
		private void OnSubObjectiveDisplayLinesChanged(object sender, EventArgs e)
		{
			OnDisplayLinesChanged();
		}

		protected override int GetTypeIntegrityHash() => 87165671;

		[ReflectiveSerialization(Explicit=true)]
		[SerialDerivedType(TypeName="AnyOrder")]
		[TrackMultipleReferences]
		[ReflectivePortableHashing(Explicit=true)]
		public new class Spawner : ObjectiveSpawner
		{
			[Serialize]
			[PortableHash]
			public ObjectiveSpawner[] SubObjectives;
			[Serialize(Optional=true)]
			[PortableHash]
			public TierCombine TierCombineMode;
			[Serialize(Optional=true)]
			[PortableHash]
			public int TierOffset = 0;
            [Serialize(Optional = true)]
            [PortableHash]
            public int? NumRequiredToComplete;
            [Serialize(Optional = true)]
            public string OverrideDisplayFormatKey;

            /// <summary>
            /// Copies every setting onto the new objective. It returns null when no child spawner
            /// produced an objective, which avoids creating an empty group that the constructor
            /// would mark completed.
            /// </summary>
            protected override Objective CreateObjectiveImpl(SimRoot sim, Mission mission, Rand rand, SpawnedObjectCollection objects, Vector2 loc, out bool invalid)
			{
				var o = new AnyOrderObjective(CreateSubObjectives(sim, mission, rand, objects, loc, out invalid));
				o.TierCombineMode = TierCombineMode;
				o.TierOffset = TierOffset;
                o.NumRequiredToComplete = NumRequiredToComplete;
                o.OverrideDisplayFormatKey = OverrideDisplayFormatKey;

                if (o.SubObjectives.Count > 0)
				    return o;
                else
                    return null;
			}

			/// <summary>
			/// Every spawner is run even after one reports invalid, and the flags are ORed
			/// together. Null results are dropped, so the list can be shorter than SubObjectives.
			/// </summary>
			protected List<Objective> CreateSubObjectives(SimRoot sim, Mission mission, Rand rand, SpawnedObjectCollection objects, Vector2 loc, out bool invalid)
			{
				var newObjectives = new List<Objective>();
				invalid = false;

                foreach (ObjectiveSpawner s in SubObjectives)
				{
					bool thisInvalid;
					var so = s.CreateObjective(sim, mission, rand, objects, loc, out thisInvalid);
					invalid |= thisInvalid;
					if (so != null)
						newObjectives.Add(so);
				}
				return newObjectives;
			}
		}
	}
}
