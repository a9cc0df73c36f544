/*
 * Runs a list of sub-objectives one after another and reports the whole list as a single
 * objective. _curIndex marks the current entry. Entries up to and including it are the ones
 * registered for mission events, shown in display lines and consulted by most queries. When the
 * current entry completes, the next one is registered, and completing the last entry completes the
 * sequence. Any registered entry failing fails the sequence. Reward, string-argument, fame and
 * enemy queries walk every entry regardless of progress. The nested Spawner builds the list from
 * child spawners and copies the tier and display settings.
 */
using System;
using System.Collections.Generic;
using Garvetix.GalaxyMap;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling.Geometry;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Halfling;
using Halfling.Gui.Components.Text;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Modes.Career.Missions.Objectives
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType("Sequential")]
    class SequentialObjective : Objective
    {
		#region Serialized members

		/// <summary>
		/// Read is disabled so that the generic constructor can read the list itself and pass each
		/// entry through AddSubObjective, which hooks the display-line handler.
		/// </summary>
		[Serialize(Alias = "SubObjectives", Read = false)]
		readonly List<Objective> _subObjectives = new List<Objective>();

		/// <summary>
		/// Index of the current sub-objective. It equals the count once every entry has completed,
		/// which is why most accessors check it against the count before indexing.
		/// </summary>
		[Serialize(Alias = "CurIndex")]
		int _curIndex;

		/// <summary>
		/// Passed to CombineTiers for each sub-objective's range in GetTierRange.
		/// </summary>
		[Serialize(Optional = true)]
        public TierCombine TierCombineMode { get; set; }

        /// <summary>
        /// Added to both ends of the combined range.
        /// </summary>
        [Serialize(Optional = true)]
		public int TierOffset { get; set; }

        /// <summary>
        /// When set, GetDisplayLines shows one line for this key in place of the sub-objectives'
        /// own lines.
        /// </summary>
        [Serialize(Optional = true)]
        public string OverrideDisplayFormatKey { get; set; }

		#endregion

		public override string ScriptTypeName => "Sequential";
		public IReadOnlyList<Objective> SubObjectives => _subObjectives;


		/// <summary>
		/// Null entries are skipped. If nothing remains, the sequence starts out Completed.
		/// </summary>
		public SequentialObjective(IEnumerable<Objective> subObjectives)
        {
            if (subObjectives == null) throw new ArgumentNullException(nameof(subObjectives));

            foreach (Objective o in subObjectives)
            {
				if (o != null)
					AddSubObjective(o);
            }

            if (_subObjectives.Count == 0)
                Completion = CompletionState.Completed;
        }


		#region Serialization code

		/// <summary>
		/// The other members are read leniently, and then the list is read from the SubObjectives
		/// path and added one entry at a time.
		/// </summary>
		[GenericConstructor]
		protected SequentialObjective(GenericSerialReader reader)
		{
			reader.ReflectiveRead(
				this,
				throwOnError: false);

			List<Objective> subObjectives = reader.ReadFromPath<List<Objective>>(
				nameof(SubObjectives));

			foreach(Objective subObjective in subObjectives) {
				AddSubObjective(subObjective);
			}
		}

		#endregion


		/// <summary>
		/// Folds every sub-objective's range into overallRange, including entries not yet reached,
		/// and then shifts it by TierOffset. A combined 2..4 with TierOffset 1 returns 3..5. With
		/// no sub-objectives the range stays null and null is returned.
		/// </summary>
		public override Range<int>? GetTierRange(SimRoot curSim)  {
			Range<int>? overallRange = null;
			Range<int> tempRange = default;

			for (int i = 0; i < _subObjectives.Count; ++i)
			{
				CombineTiers(
					curSim.Game,
					ref overallRange,
					_subObjectives[i].GetTierRange(curSim),
					TierCombineMode,
					ref tempRange);
			}

			if (overallRange.HasValue)
				return new Range<int>(overallRange.Value.Min + TierOffset, overallRange.Value.Max + TierOffset);

			return null;
		}


		public void AddSubObjective(Objective o)
		{
			if (o == null) throw new ArgumentNullException(nameof(o));

			int nextIndex = _subObjectives.Count;

			_subObjectives.Add(o);

			// add our events if necessary
			if(nextIndex <= _curIndex && Mission != null) {
				RegisterSubObjective(o);

				if(o.Completion == CompletionState.Failed) {
					OnSubObjectiveFailed(o, EventArgs.Empty);
				}
			}

			// always hook into our stuff
			o.DisplayLinesChanged += OnSubObjectiveDisplayLinesChanged;
		}


		/// <summary>
		/// Removing an entry before the current index moves _curIndex back by one, so the
		/// same later sub-objective stays current; removing the current one makes its successor
		/// current. Removing an object that is not in the list throws.
		/// </summary>
		public void RemoveSubObjective(Objective o)
		{
			if (o == null) throw new ArgumentNullException(nameof(o));

			// List.IndexOf finds the first matching entry.
			int index = _subObjectives.IndexOf(o);
			if (index < 0)
				throw new InvalidOperationException("The specified Objective was not a sub-objective of this SequentialObjective.");

			_subObjectives.RemoveAt(index);
			// An entry before the current one was registered, so it is unregistered, and the index
			// shifts down to keep pointing at the same current entry.
			if (_curIndex > index)
			{
				if (Mission != null)
					UnregisterSubObjective(o);

				--_curIndex;
			}
			else if (_curIndex == index && Mission != null)
			{
				UnregisterSubObjective(o);

				--_curIndex;
				OnSubObjectiveCompleted(o, EventArgs.Empty);
			}

			o.DisplayLinesChanged -= OnSubObjectiveDisplayLinesChanged;
		}


		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			// The count is hashed before the entries, so sequences of different lengths hash
			// differently.
			_subObjectives.Count.GetIntegrityHash(iHash);

			for(int i = 0; i < _subObjectives.Count; i++)
				_subObjectives[i].GetIntegrityHash(iHash);

			_curIndex.GetIntegrityHash(iHash);
			TierCombineMode.GetIntegrityHash(iHash);
			TierOffset.GetIntegrityHash(iHash);
		}


		public override void GetDisplayLines(List<DisplayLine> lines, GameRoot game, CompletionState parentState)
		{
			if(OverrideDisplayFormatKey != null) {
				lines.Add(
					new DisplayLine() {
						Text = Strings.KeyString(OverrideDisplayFormatKey),
						State = Completion,
						CanFocus = CanFocusDisplayLine,
						OnFocused = OnDisplayLineFocused
					});

				return;
			}

			// Entries that are completed or current are shown; later ones stay hidden.
			for(int i = 0; i <= _curIndex && i < _subObjectives.Count; i++) {
				_subObjectives[i].GetDisplayLines(lines, game, parentState);
			}
		}

		public override bool CanFocusDisplayLine(GameRoot game) {
			// Also covers the finished state, where _curIndex equals the count.
			if(_curIndex >= _subObjectives.Count || _curIndex < 0)
				return false;

			return _subObjectives[_curIndex].CanFocusDisplayLine(game);
		}

		public override void OnDisplayLineFocused(GameRoot game) {
			if(_curIndex >= _subObjectives.Count || _curIndex < 0)
				return;

			_subObjectives[_curIndex].OnDisplayLineFocused(game);
		}

		public override void RefreshDisplayLines(GameRoot game)
		{
			for (int i = 0; i <= _curIndex && i < _subObjectives.Count; i++)
				_subObjectives[i].RefreshDisplayLines(game);
		}

		public override void GetRewardDisplayLines(
			List<(ITextProvider label, ITextProvider reward)> lines,
			GameRoot game,
			Dictionary<int, int> implicitFame = null)
		{
			// rewards get added regardless of whether or not we've finished them all
			for(int i = 0; i < _subObjectives.Count; i++) {
				_subObjectives[i].GetRewardDisplayLines(lines, game, implicitFame);
			}

			base.GetRewardDisplayLines(lines, game, implicitFame);
		}

		/// <summary>
		/// Returns the current entry's remaining time, or null once all entries are done.
		/// </summary>
		public override Time? GetTimeRemaining(GameRoot game)
		{
			if (_curIndex < _subObjectives.Count)
				return _subObjectives[_curIndex].GetTimeRemaining(game);

			return null;
		}
		/// <summary>
		/// Checks every entry, including ones not yet reached.
		/// </summary>
		public override bool CheckExpired(GameRoot game)
		{
			for (int i = 0; i < _subObjectives.Count; i++)
			{
				if (_subObjectives[i].CheckExpired(game))
					return true;
			}

			return false;
		}
		/// <summary>
		/// Searches all entries in order and returns the first non-null node, even if it belongs to
		/// an entry that has already completed.
		/// </summary>
		public override MapNode GetFirstMapNode(GameRoot game)
        {
			for(int i = 0; i < _subObjectives.Count; i++) {
                MapNode n = _subObjectives[i].GetFirstMapNode(game);
                if(n != null) {
                    return n;
                }
            }

            return null;
        }
        /// <summary>
        /// Reports infinite distance once all entries are done.
        /// </summary>
        public override MapNode GetClosestMapNode(GameRoot game, out float closestDist) {
            if(_curIndex < _subObjectives.Count) {
                return _subObjectives[_curIndex].GetClosestMapNode(game, out closestDist);
            } else {
                closestDist = float.PositiveInfinity;
                return null;
            }
        }
		public override Circle? GetAreaLocation(GameRoot game)
		{
			if (_curIndex < _subObjectives.Count)
				return _subObjectives[_curIndex].GetAreaLocation(game);

			return null;
		}
		public override bool PrioritizeOnHud(GameRoot game)
		{
			return _curIndex < _subObjectives.Count && _subObjectives[_curIndex].PrioritizeOnHud(game);
		}
		public override bool IsShipAssociated(MetaShip ship)
		{
			return _curIndex < _subObjectives.Count && _subObjectives[_curIndex].IsShipAssociated(ship);
		}
		public override bool IsPOIAssociated(POIDoodad poi)
		{
			return _curIndex < _subObjectives.Count && _subObjectives[_curIndex].IsPOIAssociated(poi);
		}
        public override bool IsMapNodeAssociated(MapNode node) {
            return _curIndex < _subObjectives.Count && _subObjectives[_curIndex].IsMapNodeAssociated(node);
        }
        public override void GetStringArgs(Dictionary<string, object> args, GameRoot game) {
			for(int i = 0; i < _subObjectives.Count; i++) {
				_subObjectives[i].GetStringArgs(args, game);
			}
		}
        public override void GetImplicitFameReward(GameRoot game, Dictionary<int, int> implicitFame) {
            for(int i = 0; i < _subObjectives.Count; i++) {
                _subObjectives[i].GetImplicitFameReward(game, implicitFame);
            }
        }
        public override void GetEnemyAllegiances(SimRoot sim, HashSet<int> enemyAllegiances) {
            for(int i = 0; i < _subObjectives.Count; i++) {
                _subObjectives[i].GetEnemyAllegiances(sim, enemyAllegiances);
            }
        }
		public override bool HasObjective(Predicate<Objective> condition, bool activeOnly = false) {
			if(base.HasObjective(condition, activeOnly))
				return true;

			// When activeOnly is set, only the current entry is searched.
			if(activeOnly) {
				return _curIndex < _subObjectives.Count && _subObjectives[_curIndex].HasObjective(condition, activeOnly);
			} else {
				for(int i = 0; i < _subObjectives.Count; i++) {
					if(_subObjectives[i].HasObjective(condition, activeOnly))
						return true;
				}

				return false;
			}
		}
		public override void GetObjectives<TObjective>(
			List<TObjective> objectives,
			Predicate<Objective> condition = null,
			bool activeOnly = false)
		{
			base.GetObjectives(
				objectives,
				condition,
				activeOnly);

			if(activeOnly) {
				if(_curIndex < _subObjectives.Count) {
					_subObjectives[_curIndex].GetObjectives(
						objectives,
						condition,
						activeOnly);
				}
			} else {
				for(int i = 0; i < _subObjectives.Count; i++) {
					_subObjectives[i].GetObjectives(
						objectives,
						condition,
						activeOnly);
				}
			}
		}
		/// <summary>
		/// Returns true if the base overrides, or if every entry overrides. An empty list therefore
		/// returns true.
		/// </summary>
		public override bool OverridePrereqs(GameRoot game) {
			if(base.OverridePrereqs(game))
				return true;

			for(int i = 0; i < _subObjectives.Count; i++) {
				if(!_subObjectives[i].OverridePrereqs(game))
					return false;
			}

			return true;
		}

		protected override void RegisterEvents(GameRoot game, bool isLoading)
		{
			// The variable i only holds _curIndex, so this registers entries 0 through _curIndex.
			for (int i = _curIndex, displayed = 0; displayed <= i && displayed < _subObjectives.Count; displayed++)
				RegisterSubObjective(_subObjectives[displayed]);

			// Outside loading, the current entry's finished state is replayed, so a sub-objective
			// that completed or failed while unregistered still advances or fails the sequence.
			if(!isLoading && _curIndex < _subObjectives.Count) {
				Objective currentObjective = _subObjectives[_curIndex];

				if(currentObjective.Completion == CompletionState.Completed) {
					OnSubObjectiveCompleted(currentObjective, EventArgs.Empty);
				} else if(currentObjective.Completion == CompletionState.Failed) {
					OnSubObjectiveFailed(currentObjective, EventArgs.Empty);
				}
			}
		}

		protected override void UnregisterEvents(GameRoot game)
		{
			for (int i = 0; i <= _curIndex && i < _subObjectives.Count; i++)
				UnregisterSubObjective(_subObjectives[i]);
		}
		

		/// <summary>
		/// Depends on Mission being set. The child registers its own events before this class
		/// listens to its Completed and Failed events.
		/// </summary>
		private void RegisterSubObjective(Objective o)
		{
			((Mission.IObjectiveMembers)o).RegisterEvents(Mission.Game, Mission);
			o.Completed += OnSubObjectiveCompleted;
			o.Failed += OnSubObjectiveFailed;
		}

		/// <summary>
		/// Undoes RegisterSubObjective in reverse order.
		/// </summary>
		private void UnregisterSubObjective(Objective o)
		{
			o.Completed -= OnSubObjectiveCompleted;
			o.Failed -= OnSubObjectiveFailed;
			((Mission.IObjectiveMembers)o).UnregisterEvents(Mission.Game);
		}


		/// <summary>
		/// Recursion skips over consecutive entries that are already complete. If the next two
		/// entries are already Completed, one event advances past both to the first unfinished
		/// entry or completes the sequence.
		/// </summary>
		private void OnSubObjectiveCompleted(object sender, EventArgs e)
		{
			Objective o = (Objective)sender;
			++_curIndex;
			if (_curIndex < _subObjectives.Count)
			{
				o = _subObjectives[_curIndex];
				RegisterSubObjective(o);

				// if we're already done (can happen when the mission gets persisted) ...
				//	might want to change this to ALWAYS call OnSubObjectiveCompleted, and
				//	just let it advance to the next part of the list appropriately.  but
				//	requires an IF to check if we've hit the end of the list, which is
				//	probably way more common in the general case
				if(o.Completion == CompletionState.Completed) {
					OnSubObjectiveCompleted(o, EventArgs.Empty);
				}
			} else {
				// nothing left to do
				Complete();
			}
		}

		/// <summary>
		/// A single failure fails the whole sequence.
		/// </summary>
		private void OnSubObjectiveFailed(object sender, EventArgs e)
		{
			Fail();
		}

		private void OnSubObjectiveDisplayLinesChanged(object sender, EventArgs e) {
			OnDisplayLinesChanged();
		}

		protected override int GetTypeIntegrityHash()
		{
			return 36871;
		}

		#region Nested type: Spawner

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType("Sequential")]
		[TrackMultipleReferences]
		[ReflectivePortableHashing(Explicit = true)]
		public class Spawner : ObjectiveSpawner
		{
			#region Spawn

			/// <summary>
			/// Returns null when no sub-objective was produced, even if invalid is false.
			/// </summary>
			protected override Objective CreateObjectiveImpl(SimRoot sim, Mission mission, Rand rand, SpawnedObjectCollection objects, Vector2 loc, out bool invalid)
			{
				SequentialObjective o = new SequentialObjective(CreateSubObjectives(sim, mission, rand, objects, loc, out invalid));
				o.TierCombineMode = TierCombineMode;
				o.TierOffset = TierOffset;
				o.OverrideDisplayFormatKey = OverrideDisplayFormatKey;
				
				if(o.SubObjectives.Count <= 0) {
					return null;
				}

				return o;
			}
			protected List<Objective> CreateSubObjectives(
				SimRoot sim,
				Mission mission,
				Rand rand,
				SpawnedObjectCollection objects,
				Vector2 loc,
				out bool invalid) {
				ObjectiveSpawner[] subObjectiveSpawners = SubObjectives;
				List<Objective> subObjectives = new List<Objective>();
				invalid = false;

				foreach (ObjectiveSpawner os in subObjectiveSpawners)
				{
					Objective o = os.CreateObjective(sim, mission, rand, objects, loc, out bool subInvalid);
					// Invalid if any child spawner reports invalid. Null children are dropped
					// without marking the result invalid.
					invalid |= subInvalid;

					if(o != null)
						subObjectives.Add(o);
				}

				return subObjectives;
			}

			#endregion
			#region Serialized members

			[Serialize]
			[PortableHash]
			public ObjectiveSpawner[] SubObjectives;

			[Serialize(Optional = true)]
			[PortableHash]
			public TierCombine TierCombineMode;

			[Serialize(Optional = true)]
			[PortableHash]
			public int TierOffset;

			[Serialize(Optional = true)]
			public string OverrideDisplayFormatKey;

			#endregion
		}
		#endregion
	}
}
