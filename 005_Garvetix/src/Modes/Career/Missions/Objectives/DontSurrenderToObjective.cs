/*
 * Tracks a mission objective that fails once the player has surrendered to more of its target
 * ships than AllowedSurrendersCount permits. The objective starts in the Completed state and
 * leaves it only by failing. The nested Spawner builds it from ships that match a search tag, and
 * sets the allowed count from a random range or from a fraction of the targets. RegisterEvents
 * subscribes to each target's SurrenderedTo event, and UnregisterEvents must detach the same
 * handlers. On every surrender the whole list is recounted, and the objective either calls Fail or
 * refreshes its display lines. Map-node and ship-association queries skip ships already
 * surrendered to.
 */
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Garvetix.GalaxyMap;
using Garvetix.Ships;
using Halfling;
using Halfling.Collections;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Gui.Components.Text;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using HalflingGuiComponents = Halfling.Gui.Components;
using HalflingGuiComponentsText = Halfling.Gui.Components.Text;
using Garvetix.Localization;

namespace Garvetix.Modes.Career.Missions.Objectives
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "DontSurrenderTo")]
	class DontSurrenderToObjective : Objective
	{
		/// <summary>
		/// Serialized under the alias TargetShips. The constructor keeps the list it is given
		/// as-is, and every count below is taken over it.
		/// </summary>
		[Serialize(Alias = "TargetShips")]
		readonly List<ObjectiveTargetShip> _targetShips;

		public IReadOnlyList<ObjectiveTargetShip> TargetShips
		{
			get { return this._targetShips; }
		}

		/// <summary>
		/// Surrenders tolerated before failing; the test is strictly greater, so the default 0
		/// fails on the first surrender. With 3 ships and 1 allowed, the second surrender fails.
		/// </summary>
		[Serialize(Optional = true)]
		public int AllowedSurrendersCount { get; set; }

		[Serialize(Optional = true)]
		public TierCombine TierCombineMode { get; set; }

		[Serialize(Optional = true)]
		public int TierOffset { get; set; }

		[Serialize(Optional = true)]
		public bool ListTargetsIndividually { get; set; }

		[Serialize(Optional = true)]
		public string? OverrideDisplayFormatKey { get; set; }


		public override string ScriptTypeName => "DontSurrenderTo";

		public DontSurrenderToObjective(List<ObjectiveTargetShip> targetShips)
		{
			if (targetShips is null)
			{
				throw new ArgumentNullException(nameof(targetShips));
			}
			this._targetShips = targetShips;

			// this Objective can NEVER complete, so it always starts in the Completed state
			this.Completion = CompletionState.Completed;
		}

		/// <summary>
		/// After reading, a stored InProgress is forced back to Completed, while a stored Failed is
		/// kept, so loading never revives an in-progress state.
		/// </summary>
		[GenericConstructor]
		protected DontSurrenderToObjective(GenericSerialReader reader)
		{
			reader.ReflectiveRead(this);
			if (this.Completion == CompletionState.InProgress)
			{
				this.Completion = CompletionState.Completed;
			}
		}

		/// <summary>
		/// Hashes the count and then each ship in list order, so reordering targets changes the
		/// hash; tier and display settings are not hashed.
		/// </summary>
		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			this._targetShips.Count.GetIntegrityHash(iHash);
			for (int i = 0; i < this._targetShips.Count; ++i)
			{
				this._targetShips[i].GetIntegrityHash(iHash);
			}
			this.AllowedSurrendersCount.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// Folds each ship's tier into combinedRange with CombineTiers under TierCombineMode, with
		/// lastRange as scratch state carried between calls. If nothing is combined the result
		/// stays null; otherwise both ends shift by TierOffset, so 2–4 with offset 1 gives 3–5.
		/// </summary>
		public override Range<int>? GetTierRange(Simulation.SimRoot curSim)
		{
			Range<int>? combinedRange = null;
			Range<int> lastRange = default;

			for (int i = 0; i < this._targetShips.Count; ++i)
			{
				Range<int>? shipRange = this._targetShips[i].GetTargetTier(curSim);

				CombineTiers(curSim.Game, ref combinedRange, shipRange, this.TierCombineMode, ref lastRange);
			}

			if (combinedRange is Range<int> known)
			{
				return new Range<int>(known.Min + this.TierOffset, known.Max + this.TierOffset);
			}
			return null;
		}

		public override void GetDisplayLines(List<DisplayLine> lines, Game.GameRoot game, CompletionState parentState)
		{
			// A single aggregate line is used only for several ships when individual listing is
			// off; a lone target always takes the per-ship branch.
			if (this._targetShips.Count > 1 && !this.ListTargetsIndividually)
			{
				DisplayLine line;
				line.CanFocus = null;
				line.OnFocused = null;

				HalflingGuiComponentsText.ITextProvider displayText;
				int surrendered = this._targetShips.Count(IsSurrenderedTo);
				// Line state follows the same strictly-greater rule as OnTargetShipSurrenderedTo;
				// otherwise it mirrors whether the parent is Completed.
				if (surrendered > this.AllowedSurrendersCount)
				{
					line.State = CompletionState.Failed;
				}
				else
				{
					line.State = parentState == CompletionState.Completed ? CompletionState.Completed : CompletionState.InProgress;
				}

				// The override key is formatted with the named arguments from GetStringArgs, so it
				// can use target_surrender_count, target_faction and the others.
				if (this.OverrideDisplayFormatKey is not null)
				{
					using (var strArgs = TempDictionary<string, object>.Alloc())
					{
						this.GetStringArgs(strArgs, game);
						displayText = Strings.KeyStringNamedFmt(this.OverrideDisplayFormatKey, strArgs);

					}
				}
				else
				{
					displayText = Strings.KeyString("Objectives/DontSurrenderToShips");
				}


				// The counter form, with surrendered and allowed counts as arguments, appears only
				// while not failed and when at least one surrender is allowed.
				if (this.Completion != CompletionState.Failed && this.AllowedSurrendersCount > 0)
				{
					line.Text = Strings.KeyStringFmt(
						"Objectives/CountableFmt",
						displayText,
						surrendered,
						this.AllowedSurrendersCount);
				}
				else
				{
					line.Text = displayText;
				}
				lines.Add(line);
			}
			else
			{
				for (int i = 0; i < this._targetShips.Count; ++i)
				{
					ObjectiveTargetShip target = this._targetShips[i];
					DisplayLine line;
					// The lambdas capture the loop-local target, so each line focuses its own
					// ship.
					line.CanFocus = (GameRoot gameRoot) => target.CanFocus();
					line.OnFocused = (GameRoot gameRoot) => target.OnFocused();
					line.Text = Strings.KeyStringFmt("Objectives/DontSurrenderToFmt", target.GetXmlTargetName(game.Sim));
					if (IsSurrenderedTo(target))
					{
						line.State = CompletionState.Failed;
					}
					else
					{
						line.State = parentState == CompletionState.Completed ? CompletionState.Completed : CompletionState.InProgress;
					}
					lines.Add(line);
				}
			}
		}

		/// <summary>
		/// Returns the node of the first target, in list order, not yet surrendered to, or null
		/// when all are surrendered to or the list is empty.
		/// </summary>
		public override MapNode? GetFirstMapNode(GameRoot game)
		{
			for (int i = 0; i < this._targetShips.Count; ++i)
			{
				if (!IsSurrenderedTo(this._targetShips[i]))
				{
					return this._targetShips[i].MapNode;
				}
			}
			return null;
		}

		/// <summary>
		/// Once failed, no ship counts as associated; before that, only targets not yet surrendered
		/// to do.
		/// </summary>
		public override bool IsShipAssociated(MetaShip ship)
		{
			if (this.Completion == CompletionState.Failed)
			{
				return false;
			}

			for (int i = 0; i < this._targetShips.Count; ++i)
			{
				if (!IsSurrenderedTo(this._targetShips[i]))
				{
					if (ship == this._targetShips[i].TargetMetaShip)
					{
						return true;
					}
				}
			}

			return false;
		}

		public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
		{
			base.GetStringArgs(args, game);
			// target_ship is set only when there is exactly one target.
			if (this._targetShips.Count == 1)
			{
				args["target_ship"] = this._targetShips[0].GetXmlTargetName(game.Sim);
			}
			args["target_surrender_count"] = this.AllowedSurrendersCount;
			// Allowed surrenders as a percentage of targets, e.g. 1 of 4 gives 25.
			args["target_surrender_perc"] = (float)this.AllowedSurrendersCount / this._targetShips.Count * 100;
			// A faction name key is used only when SoloOrDefault over the distinct original
			// factions yields a value and rules exist for it; every other path falls back to the
			// Misc/None text.
			var factionIDs = this._targetShips.Select(ots => ots.GetTargetOriginalFaction(game.Sim)).Distinct();
			var factionID = factionIDs.SoloOrDefault();
			if (factionID is not null)
			{
				FactionRules? faction = GameApp.Rules.GetFactionRules(factionID.Value);
				if (faction is not null)
				{
					args["target_faction"] = faction.NameKey;
				}
				else
				{
					args["target_faction"] = Strings.GetText("Misc/None");
				}
			}
			else
			{
				args["target_faction"] = Strings.GetText("Misc/None");
			}
		}

		protected override void RegisterEvents(GameRoot game, bool isLoading)
		{
			for (int i = 0; i < this._targetShips.Count; ++i)
			{
				this._targetShips[i].SurrenderedTo += this.OnTargetShipSurrenderedTo;
			}

			// Skipped when loading, since the saved Completion already reflects earlier
			// surrenders. Only the first surrendered target is passed, but the handler recounts
			// the whole list.
			if (isLoading == false)
			{
				// Just in case the player had already surrendered to a target ship before the mission started
				ObjectiveTargetShip? targetShip = this._targetShips.FirstOrDefault(IsSurrenderedTo);
				if (targetShip is not null)
				{
					this.OnTargetShipSurrenderedTo(targetShip, EventArgs.Empty);
				}
			}
		}

		protected override void UnregisterEvents(GameRoot game)
		{
			for (int i = 0; i < this._targetShips.Count; ++i)
			{
				this._targetShips[i].SurrenderedTo -= this.OnTargetShipSurrenderedTo;
			}
		}

		/// <summary>
		/// Recounts all targets rather than using the sender, so the result does not depend on
		/// which ship raised the event.
		/// </summary>
		void OnTargetShipSurrenderedTo(object sender, EventArgs e)
		{
			int surrenderedCount = this._targetShips.Count(IsSurrenderedTo);
			if (surrenderedCount > this.AllowedSurrendersCount)
			{
				this.Fail();
			}
			else
			{
				this.OnDisplayLinesChanged();
			}
		}

		static bool IsSurrenderedTo(ObjectiveTargetShip ship)
		{
			return ship.HasAcceptedPlayerSurrender;
		}

		protected override int GetTypeIntegrityHash()
		{
			return 2386742;
		}

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "DontSurrenderTo")]
		[TrackMultipleReferences]
		[ReflectivePortableHashing(Explicit = true)]
		public class Spawner : ObjectiveSpawner
		{
			[Serialize]
			[PortableHash]
			public MultiSpawnedObjectSearch TargetsTag;

			[Serialize(Optional = true)]
			[PortableHash]
			public Range<int>? TargetCount;

			[Serialize(Optional = true)]
			[PortableHash]
			public float? TargetCountFraction;

			[Serialize(Optional = true)]
			[PortableHash]
			public bool MissionInvalidIfZeroTargets;

			[Serialize(Optional = true)]
			[PortableHash]
			public TierCombine TierCombineMode = TierCombine.None;

			[Serialize(Optional = true)]
			[PortableHash]
			public int TierOffset;

			[Serialize(Optional = true)]
			public bool ListTargetsIndividually;

			[Serialize(Optional = true)]
			public bool DisplayTextDisabled;
			[Serialize(Optional = true)]
			public string? OverrideDisplayFormatKey;

			/// <summary>
			/// Builds the objective, or returns null with invalid set from
			/// MissionInvalidIfZeroTargets when the search finds nothing.
			/// </summary>
			protected override Objective? CreateObjectiveImpl(
				Simulation.SimRoot sim,
				Mission mission,
				Rand rand,
				SpawnedObjectCollection objects,
				Vector2 loc,
				out bool invalid)
			{
				List<ObjectiveTargetShip> targetShips = new List<ObjectiveTargetShip>();

				// Each found object becomes a target tied to the current simulation's map node;
				// its UniqueID is unwrapped with the null-forgiving operator.
				foreach (var found in objects.FindObjects(this.TargetsTag, loc, rand))
				{
					targetShips.Add(new ObjectiveTargetShip(sim.Game, sim.MapNode.UniqueID, found.UniqueID!.Value));
				}

				if (targetShips.Count == 0)
				{
					invalid = this.MissionInvalidIfZeroTargets;
					return null;
				}

				var obj = new DontSurrenderToObjective(targetShips);

				// TargetCount takes priority over TargetCountFraction; the random pick is capped
				// at the number of ships found.
				if (this.TargetCount is Range<int> targetCount)
				{
					obj.AllowedSurrendersCount = Mathx.Min(rand.Int32(targetCount), targetShips.Count);
				}
				else if (this.TargetCountFraction is float targetFrac)
				{
					// Rounded up, so 5 ships with fraction 0.3 gives 1.5 and then 2. If neither
					// setting is present the allowed count stays 0.
					obj.AllowedSurrendersCount = (int)Mathx.Ceiling(targetShips.Count * targetFrac);
				}

				obj.ListTargetsIndividually = this.ListTargetsIndividually;
				obj.OverrideDisplayFormatKey = this.OverrideDisplayFormatKey;
				obj.TierCombineMode = this.TierCombineMode;
				obj.TierOffset = this.TierOffset;

				invalid = false;
				return obj;
			}
		}
	}
}
