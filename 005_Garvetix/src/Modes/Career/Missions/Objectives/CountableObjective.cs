/*
 * Base for objectives that complete when a counter reaches a target. Subclasses raise Count in
 * response to game events. The setters clamp the value, raise display changes and call Complete
 * once Count reaches TargetCount. The display line shows the subclass text together with the
 * progress count.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Halfling;
using Halfling.Gui.Components.Text;
using Halfling.Serialization;
using System;
using System.Collections.Generic;

namespace Garvetix.Modes.Career.Missions.Objectives
{
	[ReflectiveSerialization(Explicit=true)]
	abstract class CountableObjective : Objective
	{
		#region Properties
		[Serialize(Alias="Count", Optional=true)] int p_count;
		/// <summary>
		/// The setter clamps to the range [0, TargetCount]; with a target of 10, setting 12 stores
		/// 10 and completes. Setting an unchanged value does nothing, so Complete is not repeated.
		/// </summary>
		public int Count
		{
			get { return p_count; }
			protected set
			{
				value = Mathx.Clamp(value, 0, TargetCount);
				if (value != p_count)
				{
					p_count = value;
					OnDisplayLinesChanged();

					if (value >= TargetCount)
						Complete();
				}
			}
		}
		[Serialize(Alias="TargetCount")] int p_targetCount = 10;
		public int TargetCount
		{
			get { return p_targetCount; }
			// Negative targets throw. Lowering the target to the current Count or below completes
			// the objective, but Count itself is not re-clamped.
			protected set
			{
				if (value < 0)
					throw new ArgumentOutOfRangeException(nameof(value));
				if (value != p_targetCount)
				{
					p_targetCount = value;
					OnDisplayLinesChanged();

					if (Count >= value)
						Complete();
				}
			}
		}
		#endregion

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			Count.GetIntegrityHash(iHash);
			TargetCount.GetIntegrityHash(iHash);
		}
		public override void GetDisplayLines(List<DisplayLine> lines, GameRoot game, CompletionState parentState)
		{
			DisplayLine dl;
			dl.State = Completion;
			dl.CanFocus = CanFocusDisplayLine;
			dl.OnFocused = OnDisplayLineFocused;
			// Progress such as "3/10" appears only for targets above 1 and while the objective has
			// not failed.
			if (TargetCount > 1 && Completion != CompletionState.Failed)
				dl.Text = Strings.KeyStringFmt("Objectives/CountableFmt", GetDisplayText(game), Count, TargetCount);
			else
				dl.Text = GetDisplayText(game);
			lines.Add(dl);
		}
		public override bool CanFocusDisplayLine(GameRoot game) => false;
		public override void OnDisplayLineFocused(GameRoot game) => throw new NotSupportedException();
		public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
		{
			base.GetStringArgs(args, game);
			args["target_count"] = TargetCount;
		}
		/// <summary>
		/// Prerequisites are overridden once the counter has reached its target.
		/// </summary>
		public override bool OverridePrereqs(GameRoot game)
		{
			return Count >= TargetCount;
		}

		protected abstract ITextProvider GetDisplayText(GameRoot game);
	}
}
