/*
 * Tracks a mission objective that completes when the player's fame reaches a fixed threshold.
 * While registered it listens to PlayerFameChanged and calls Complete once the new value meets
 * Fame. OverridePrereqs also reports success when career fame already meets the threshold. The
 * nested Spawner copies its Fame and optional Tier straight into a new objective and never marks
 * the mission invalid.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Garvetix.GalaxyMap;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using System.Collections.Generic;
using Garvetix.Localization;
using Halfling.Events;

namespace Garvetix.Modes.Career.Missions.Objectives {
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Fame")]
	class FameObjective : Objective {
		[Serialize] public int Fame { get; private set; }
		[Serialize(Optional = true)] public int? Tier { get; private set; }

		public override string ScriptTypeName => "Fame";

		public FameObjective(int fame, int? tier)
		{
			this.Fame = fame;
			this.Tier = tier;
		}

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			// A missing Tier is hashed as -1, so no tier and a tier of -1 give the same hash.
			this.Fame.GetIntegrityHash(iHash);
			(this.Tier ?? -1).GetIntegrityHash(iHash);
		}

		public override Range<int>? GetTierRange(Simulation.SimRoot curSim)
		{
			// The optional Tier is returned as the tier range; a missing Tier gives null.
			return this.Tier;
		}

		public override void GetDisplayLines(List<DisplayLine> lines, GameRoot game, CompletionState parentState) {
			DisplayLine line;
			line.Text = Strings.KeyStringFmt("Objectives/ReachFameFmt", this.Fame);
			line.State = this.Completion;
			line.CanFocus = null;
			line.OnFocused = null;
			lines.Add(line);
		}

		public override MapNode? GetFirstMapNode(GameRoot game)
		{
			return null;
		}

		public override Circle? GetAreaLocation(GameRoot game)
		{
			return null;
		}

		public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
		{
			base.GetStringArgs(args, game);
			args["target_fame"] = this.Fame;
		}

		public override bool OverridePrereqs(GameRoot game)
		{
			if (base.OverridePrereqs(game))
			{
				return true;
			}
			// True only in career mode with fame at or above the threshold, e.g. fame 100 meets a
			// threshold of 100; other modes return false unless the base override applies.
			return game.Mode is CareerGameModeManager career && career.PlayerFame >= this.Fame;
		}

		protected override void RegisterEvents(GameRoot game, bool isLoading)
		{
			game.EventHub.PlayerFameChanged += this.OnPlayerFameChanged;
		}

		protected override void UnregisterEvents(GameRoot game)
		{
			game.EventHub.PlayerFameChanged -= this.OnPlayerFameChanged;
		}

		private void OnPlayerFameChanged(object sender, ValueChangedEventArgs<int> e)
		{
			// The threshold is inclusive, and completion is never undone if fame later drops.
			if (e.NewValue >= this.Fame)
			{
				this.Complete();
			}
		}

		protected override int GetTypeIntegrityHash()
		{
			return 3687415;
		}

		[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Fame")]
		[TrackMultipleReferences]
		[ReflectivePortableHashing(Explicit = true)]
		public class Spawner : ObjectiveSpawner {
			[Serialize, PortableHash] public int Fame;
			[Serialize(Optional = true), PortableHash] public int? Tier;
			protected override Objective? CreateObjectiveImpl(Simulation.SimRoot sim, Mission mission, Rand rand, SpawnedObjectCollection objects, Vector2 loc, out bool invalid)
			{
				invalid = false;
				return new FameObjective(this.Fame, this.Tier);
			}
		}
	}
}
