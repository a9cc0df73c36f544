/*
 * Counts debug events raised through the game's event hub and completes after a target number of
 * them. The objective subscribes in RegisterEvents and unsubscribes in UnregisterEvents, and each
 * event raises Count by one. The Spawner draws the target from a range. The objective has no tier,
 * map node or area.
 */
using System;
using Garvetix.Game;
using Halfling.Gui.Components.Text;
using Garvetix.Localization;
using Garvetix.GalaxyMap;
using Halfling.Geometry;
using Garvetix.Simulation;
using Halfling.Serialization;
using Garvetix.Simulation.Doodads;
using Garvetix.Ships;
using Halfling;
using Halfling.Random;
using Garvetix.Generators.Simulation;
using Halfling.PortableHashing;

namespace Garvetix.Modes.Career.Missions.Objectives
{
	[ReflectiveSerialization(Explicit=true)]
	[SerialDerivedType(TypeName="DebugEvent")]
	class DebugEventObjective : CountableObjective
	{
		public override string ScriptTypeName
		{
			get { return "DebugEvent"; }
		}

		/// <summary>
		/// The target passes through the validating setter, so a negative value throws. A target of
		/// 0 differs from the default of 10, and since Count 0 &gt;= 0, the objective completes
		/// during construction.
		/// </summary>
		public DebugEventObjective(int targetCount)
		{
            TargetCount = targetCount;
        }

		public override Range<int>? GetTierRange(SimRoot curSim) => null;

		public override MapNode GetFirstMapNode(GameRoot game) => null;
		public override Halfling.Geometry.Circle? GetAreaLocation(GameRoot game) => null;

		/// <summary>
		/// The isLoading flag is ignored. This subscription must be paired with UnregisterEvents so
		/// the handler is not left attached to the event hub.
		/// </summary>
		protected override void RegisterEvents(GameRoot game, bool isLoading)
		{
			game.EventHub.DebugEvent += OnDebugEvent;
		}
		protected override void UnregisterEvents(GameRoot game)
		{
			game.EventHub.DebugEvent -= OnDebugEvent;
		}

		protected override ITextProvider GetDisplayText(GameRoot game) => Strings.KeyString("Objectives/DebugEvent");

		/// <summary>
		/// Each event adds one. The Count setter clamps at TargetCount and completes the objective
		/// when the target is reached.
		/// </summary>
		private void OnDebugEvent(object sender, EventArgs e)
		{
			Count++;
		}

		protected override int GetTypeIntegrityHash() => 528174;

		[ReflectiveSerialization(Explicit=true)]
		[SerialDerivedType(TypeName="DebugEvent")]
		[TrackMultipleReferences]
		[ReflectivePortableHashing(Explicit=true)]
		public new class Spawner : ObjectiveSpawner
		{
			[Serialize]
			[PortableHash]
			public Range<int> EventCount;

			/// <summary>
			/// The target is drawn from EventCount with the mission's random source. This spawner
			/// always returns an objective and never reports invalid.
			/// </summary>
			protected override Objective CreateObjectiveImpl(SimRoot sim, Mission mission, Rand rand, SpawnedObjectCollection objects, Vector2 loc, out bool invalid)
			{
                int count = rand.Int32(EventCount);
                invalid = false;
				return new DebugEventObjective(count);
			}
		}
	}
}
