/*
 * Adds a countdown to an AnyOrderObjective. The objective fails when the simulation's logical time
 * passes StartTime plus Duration while it is still in progress. The clock starts either at spawn,
 * when the spawner's StartOnCreation is set, or on the first RegisterEvents call. While
 * registered, a Tick handler checks expiry on every tick, and RefreshDisplayLines recomputes the
 * minutes and seconds shown in a timer line that GetDisplayLines appends after the base lines.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Garvetix.Localization;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Modes.Career.Missions.Objectives
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType("TimeLimit")]
    class TimeLimitObjective : AnyOrderObjective
	{
		#region Serialized members

		[Serialize]
		public Time? StartTime { get; private set; }

		[Serialize]
		public Time Duration { get; private set; }

		#endregion

		public override string ScriptTypeName => "TimeLimit";


		/// <summary>
		/// Values shown in the timer line. The display changes only when one of them changes.
		/// </summary>
		private int _displayedMinutes; // track these to avoid recalculating/updating display lines every single tick
		private int _displayedSeconds;


		public TimeLimitObjective(IEnumerable<Objective> subObjectives, Time? startTime, Time duration)
			: base(subObjectives)
		{
			StartTime = startTime;
			Duration = duration;
		}


		#region Serialization code

		[GenericConstructor]
		protected TimeLimitObjective(GenericSerialReader reader)
			: base(reader) {

		}

		#endregion


		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			(StartTime ?? Time.MinValue).GetIntegrityHash(iHash);
			Duration.GetIntegrityHash(iHash);
		}


		public override void GetDisplayLines(List<DisplayLine> lines, GameRoot game, CompletionState parentState)
		{
			base.GetDisplayLines(lines, game, parentState);

			// The timer line is added whenever the objective is not Completed, and always when it
			// has no sub-objectives. It shows Failed or InProgress.
			if (SubObjectives.Count == 0 || Completion != CompletionState.Completed)
			{
				lines.Add(new DisplayLine() {
					Text = Strings.KeyStringFmt("Objectives/TimeLimitFmt", _displayedMinutes, _displayedSeconds),
					State = Completion == CompletionState.Failed ? CompletionState.Failed : CompletionState.InProgress,
					CanFocus = null,
					OnFocused = null
				});
			}
		}
		public override void RefreshDisplayLines(GameRoot game)
		{
			base.RefreshDisplayLines(game);

			if (IsActive)
			{
				int nextDisplayedMinutes = 0;
				int nextDisplayedSeconds = 0;
				// With StartTime null, the lifted arithmetic yields null, so the full Duration is
				// shown until the clock starts.
				Time timeLeft = (StartTime + Duration - game.Sim.LogicalTime) ?? Duration;
				if (timeLeft > Time.Zero)
				{
					TimeSpan ts = TimeSpan.FromSeconds(timeLeft);
					// For example, 59.4 s left becomes 60.4 s and displays as 1 minute 0 seconds.
					if (ts.Milliseconds > 0)
						ts += TimeSpan.FromSeconds(1); // rounded timespan conversion floors the value, which would cause texts like 'Below 1m' stick around for a few frames. so add a second to the timer to avoid that
					nextDisplayedMinutes = ts.Minutes;
					nextDisplayedSeconds = ts.Seconds;
				}

				if (nextDisplayedMinutes != _displayedMinutes || nextDisplayedSeconds != _displayedSeconds)
				{
					_displayedMinutes = nextDisplayedMinutes;
					_displayedSeconds = nextDisplayedSeconds;
					OnDisplayLinesChanged();
				}
			}
		}
		public override Time? GetTimeRemaining(GameRoot game)
		{
			// Takes the smaller of this limit and any remaining time reported by the base.
			Time selfTimeRemaining = (StartTime + Duration - game.Sim.LogicalTime) ?? Duration;
			Time? overallTimeRemaining = base.GetTimeRemaining(game);

			if (overallTimeRemaining.HasValue)
				return Mathx.Min(selfTimeRemaining, overallTimeRemaining.Value);
			return selfTimeRemaining;
		}
		public override bool CheckExpired(GameRoot game)
		{
			if (base.CheckExpired(game))
				return true;

			// Expires only while in progress, or when there are no sub-objectives, and only after
			// the clock has started. Reaching the deadline exactly does not count as expired.
			if (SubObjectives.Count == 0 || Completion == CompletionState.InProgress)
			{
				if (StartTime.HasValue)
				{
					if (game.Sim.LogicalTime > StartTime.Value + Duration)
						return true;
				}
			}

			return false;
		}
		public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
		{
			base.GetStringArgs(
				args,
				game);

			// Duration expressed in minutes and in seconds for string formatting.
			args["time_limit_minutes"] = Duration / 60f;
			args["time_limit_seconds"] = Duration;
		}

		protected override void RegisterEvents(GameRoot game, bool isLoading)
		{
			base.RegisterEvents(
				game,
				isLoading);

			// Starts the clock at the first registration unless it was set at spawn.
			if (StartTime == null)
				StartTime = game.Sim.LogicalTime;

			game.EventHub.Tick += OnCheckExpired;
		}
		protected override void UnregisterEvents(GameRoot game)
		{
			base.UnregisterEvents(game);
			game.EventHub.Tick -= OnCheckExpired;
		}

		/// <summary>
		/// Fails the objective on the first tick that finds it expired.
		/// </summary>
		private void OnCheckExpired(object sender, SimRoot sim)
		{
			if (CheckExpired(sim.Game))
				Fail();
		}

		protected override int GetTypeIntegrityHash()
		{
			return 256876325;
		}

		#region Nested type: Spawner

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType("TimeLimit")]
		[TrackMultipleReferences]
		[ReflectivePortableHashing(Explicit = true)]
		public new class Spawner : AnyOrderObjective.Spawner
		{
			#region Spawn

			protected override Objective CreateObjectiveImpl(SimRoot sim, Mission mission, Rand rand, SpawnedObjectCollection objects, Vector2 loc, out bool invalid)
			{
				// With StartOnCreation unset, the start is left null and filled in by
				// RegisterEvents.
				Time? startTime = StartOnCreation ? sim.LogicalTime : null;
				TimeLimitObjective tlo = new TimeLimitObjective(CreateSubObjectives(sim, mission, rand, objects, loc, out invalid), startTime, TimeLimit);
				tlo.TierCombineMode = TierCombineMode;
				tlo.TierOffset = TierOffset;
				return tlo;
			}

			#endregion
			#region Serialized members

			[Serialize]
			[PortableHash]
			public Time TimeLimit;

			[Serialize(Optional = true)]
			[PortableHash]
			public bool StartOnCreation;

			#endregion
		}
		#endregion
	}
}
