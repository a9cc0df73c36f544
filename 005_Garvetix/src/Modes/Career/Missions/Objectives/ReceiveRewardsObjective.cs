/*
 * A mission objective that is met when the player collects a mission's rewards from a contact. The
 * contact is a specific ship, a provider in a given map node, or nobody in particular.
 * Registration puts the mission on the pending-rewards list of whoever can pay it out: the ship's
 * AI, the simulation-wide list while the player is in the contact node, or the game-wide list.
 * Unregistration takes it back off the same list. A per-mission table of registered objectives
 * lets MarkObjectivesCompleted finish them all at once. The nested Spawner builds the objective
 * from tagged objects spawned with the mission.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Halfling;
using Halfling.Serialization;
using Halfling.PortableHashing;
using Halfling.Geometry;
using Halfling.Collections;
using Halfling.Random;
using Garvetix.Localization;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Garvetix.Generators.Simulation;
using Garvetix.GalaxyMap;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.AI.CommsModules;
using Garvetix.Ships.Special;
using LS = Garvetix.Localization.Strings;
using ST = Garvetix.Simulation.Stasis;

namespace Garvetix.Modes.Career.Missions.Objectives
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "ReceiveRewards")]
	class ReceiveRewardsObjective : Objective
	{
		/// <summary>
		/// Weakly keyed by Mission, so an entry goes away with its mission. RegisterEvents adds to
		/// the list and UnregisterEvents removes from it.
		/// </summary>
		private static readonly ConditionalWeakTable<Mission, List<ReceiveRewardsObjective>> s_objectivesByMission = new ConditionalWeakTable<Mission, List<ReceiveRewardsObjective>>();

		[Serialize(Optional = true)]
		public ObjectiveTargetShip? ContactShip { get; private set; }

		[Serialize(Optional = true)]
		public ObjectID? ContactNodeID { get; private set; }

		[Serialize(Optional = true)]
		public ObjectID? POIDoodadID { get; set; }

		public override string ScriptTypeName => "ReceiveRewards";

		public ReceiveRewardsObjective(ObjectiveTargetShip contactShip)
		{
			ContactShip = contactShip ?? throw new ArgumentNullException(nameof(contactShip));
		}

		/// <summary>
		/// Even with a node ID set, RegisterEvents may still assign ContactShip from
		/// Mission.SpawnedAt. A ship contact then takes precedence everywhere.
		/// </summary>
		public ReceiveRewardsObjective(ObjectID contactNodeID)
		{
			ContactNodeID = contactNodeID;
		}

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);

			// A zero is hashed in the ship's place so that something always fills that slot,
			// whether or not a ship is set.
			if (ContactShip != null)
				ContactShip.GetIntegrityHash(iHash);
			else
				unchecked(0).GetIntegrityHash(iHash);

			// GetValueOrDefault makes a null ID and a default ObjectID hash the same.
			ContactNodeID.GetValueOrDefault().GetIntegrityHash(iHash);
			POIDoodadID.GetValueOrDefault().GetIntegrityHash(iHash);
		}


		public override Range<int>? GetTierRange(SimRoot curSim) => null;

		public override void GetDisplayLines(List<DisplayLine> lines, GameRoot game, CompletionState parentState)
		{
			DisplayLine line;

			// The text shows the ship name if there is one, otherwise the node name, otherwise the
			// "anywhere" text.
			if (ContactShip != null)
			{
				line.Text = LS.KeyStringFmt("Objectives/ReceiveRewardsFromShipFmt", ContactShip.GetXmlTargetName(game.Sim));
			}
			else if (ContactNodeID is var contactNodeID && contactNodeID != null)
				line.Text = LS.KeyStringFmt("Objectives/ReceiveRewardsInSystemFmt", game.Map.Nodes[contactNodeID.Value].Name);
			else
				line.Text = LS.KeyString("Objectives/ReceiveRewardsAnywhere");

			line.State = Completion;

			line.CanFocus = CanFocusDisplayLine;
			line.OnFocused = OnDisplayLineFocused;

			lines.Add(line);
		}

		public override bool CheckExpired(GameRoot game)
		{
			// Only a ship contact can expire, and only once it is dead before completion. Node and
			// global contacts never expire here.
			return (Completion != CompletionState.Completed && ContactShip is ObjectiveTargetShip contactShip && !contactShip.IsAlive);
		}

		public override MapNode? GetFirstMapNode(GameRoot game)
		{
			if (ContactShip != null)
				return ContactShip.MapNode;
			else if (ContactNodeID is ObjectID contactNodeID)
				return game.Map.Nodes[contactNodeID];
			else
				return null;
		}

		public override Circle? GetAreaLocation(GameRoot game)
		{
			// While incomplete, the area comes from the first available source: a ship on the
			// local player's radar, then a spawner that has a stasis landmark, then an explored
			// POI.
			if (Completion != CompletionState.Incomplete)
				return null;

			var shipTarget = ContactShip?.TargetShip;
			if (shipTarget?.IsWithinRadarOfLocalPlayer ?? false)
				return shipTarget.WorldBoundingCircle;

			var stasisTarget = ContactShip?.TargetSpawner;
			if (stasisTarget != null && StasisLandmark.GetLandmark(stasisTarget) != null)
				return new Circle(stasisTarget.Location);

			if (POIDoodadID is ObjectID poiDoodadID && game.Sim.Doodads[poiDoodadID] is POIDoodad poi && poi.IsExplored)
				return new Circle(poi.WorldLocation, poi.WorldUniformScale);

			return null;
		}

		public override bool PrioritizeOnHud(GameRoot game) => true;

		public override bool IsShipAssociated(MetaShip ship)
		{
			if (Completion != CompletionState.Incomplete)
				return false;

			if (ContactShip != null)
			{
				return ContactShip.TargetMetaShip == ship;
			}
			else if (ContactNodeID is ObjectID contactNodeID)
			{
				// For a node contact, a gate whose destination is that node counts. So does a
				// station in the current node whose live AI, or whose stasis AI rules, include a
				// mission-provider comms module.
				if (MetaFtlGate.GetGate(ship)?.DestinationNode?.UniqueID is var gateDestNodeID && gateDestNodeID == contactNodeID)
					return true;

				if (Mission?.Game.CurrentMapNode.UniqueID is var currentMapNodeID && currentMapNodeID == contactNodeID)
				{
					if (MetaSpaceStation.GetStation(ship, onlyOperating: false) is MetaSpaceStation station)
					{
						if (station.PhysicalShip?.AI?.CommsModules.Exists(m => m is AIMissionProviderModule) == true)
							return true;

						if (station.Spawner is ST.StasisShipSpawner stasisStation
							&& stasisStation.AI is ID<ShipAIRules> aiRulesID
							&& GameApp.Rules.ShipAIs[aiRulesID].CommsModules.Exists(m => m is AIMissionProviderModuleRules))
						{
							return true;
						}
					}
				}
			}

			return false;
		}

		public override bool IsPOIAssociated(POIDoodad poi)
		{
			// The POI counts only while the contact ship is off radar. Once the ship is visible,
			// GetAreaLocation points at the ship instead.
			return Completion == CompletionState.Incomplete && poi.UniqueID == POIDoodadID && !(ContactShip?.TargetShip?.IsWithinRadarOfLocalPlayer ?? false);
		}

		public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
		{
			base.GetStringArgs(args, game);

			if (ContactShip != null)
				args["contact_ship"] = ContactShip.GetXmlTargetName(game.Sim);
			if (ContactNodeID is var contactNodeID && contactNodeID != null)
				args["contact_node"] = game.Map.Nodes[contactNodeID.Value].Name;
		}

		public override bool OverridePrereqs(GameRoot game)
		{
			return true;
		}

		/// <summary>
		/// Only objectives that have gone through RegisterEvents are in the table, so unregistered
		/// ones are not completed.
		/// </summary>
		public static void MarkObjectivesCompleted(Mission m)
		{
			if (m == null)
				throw new ArgumentNullException(nameof(m));

			if (s_objectivesByMission.TryGetValue(m, out var objectives))
			{
				for (int i = 0; i < objectives.Count; i++)
					objectives[i].Complete();
			}
		}

		public override bool CanFocusDisplayLine(GameRoot game)
		{
			// && binds tighter than ||, so the POI test is one term. Any node contact is always
			// focusable.
			return ContactShip?.CanFocus() == true || POIDoodadID is ObjectID poiDoodadID && game.Sim.Doodads[poiDoodadID] is POIDoodad poi && poi.IsExplored || ContactNodeID != null;
		}

		public override void OnDisplayLineFocused(GameRoot game)
		{
			if (ContactShip != null)
			{
				// If focusing the ship returns false, the camera falls back to the explored POI.
				if (!ContactShip.OnFocused() && POIDoodadID is ObjectID poiDoodadID && game.Sim.Doodads[poiDoodadID] is POIDoodad poi && poi.IsExplored)
					poi.FocusCamera();
			}
			else if (ContactNodeID is ObjectID contactNodeID)
				game.Map.Nodes[contactNodeID].FocusCamera();
		}

		protected override void RegisterEvents(GameRoot game, bool isLoading)
		{
			// Must pair with UnregisterEvents, which throws if this objective is not found in the
			// mission's list.
			List<ReceiveRewardsObjective> objectives = s_objectivesByMission.GetValue(Mission, _ => new List<ReceiveRewardsObjective>());
			objectives.Add(this);

			// A mission spawned from a known ship gets that ship as its contact. This also skips
			// the node branch below.
			if (ContactShip == null && Mission.SpawnedAt is var spawnedAt && spawnedAt != null)
				ContactShip = new ObjectiveTargetShip(game, spawnedAt.Value.Item1, spawnedAt.Value.Item2);

			if (ContactShip != null)
			{
				ContactShip.ShipAdded += OnContactShipAdded;
				ContactShip.ShipRemoved += OnContactShipRemoved;

				// ShipAdded does not fire for a ship that is already present, so the handler is
				// run by hand.
				if (ContactShip.TargetShip != null)
					OnContactShipAdded(null, ContactShip.TargetShip);

				ContactShip.Killed += OnContactShipKilled;

				// On a fresh registration a ship that is already dead fails the objective at once.
				// This check is skipped while loading.
				if (!isLoading && !ContactShip.IsAlive)
					OnContactShipKilled(null, null);
			}
			else if (ContactNodeID != null)
			{
				game.SwitchingSimulation += OnSwitchingSimulation;
				game.SwitchedSimulation += OnSwitchedSimulation;
				// Run now so that if the player is already in the contact node, the current
				// simulation's list gets the mission.
				OnSwitchedSimulation(null, EventArgs.Empty);
			}
			else
			{
				((CareerGameModeManager)game.Mode).GameGlobalPendingRewards.AddMission(Mission);
			}
		}

		protected override void UnregisterEvents(GameRoot game)
		{
			if (ContactShip != null)
			{
				ContactShip.Killed -= OnContactShipKilled;
				ContactShip.ShipAdded -= OnContactShipAdded;
				ContactShip.ShipRemoved -= OnContactShipRemoved;

				if (ContactShip.TargetShip != null)
					OnContactShipRemoved(null, ContactShip.TargetShip);
			}
			else if (ContactNodeID != null)
			{
				// Mirrors the immediate call in RegisterEvents and removes the mission from the
				// current simulation's list before unsubscribing.
				OnSwitchingSimulation(null, System.EventArgs.Empty);
				game.SwitchingSimulation -= OnSwitchingSimulation;
				game.SwitchedSimulation -= OnSwitchedSimulation;
			}
			else
			{
				((CareerGameModeManager)game.Mode).GameGlobalPendingRewards.RemoveMission(Mission);
			}

			if (!s_objectivesByMission.TryGetValue(Mission, out var objectives) || !objectives.Remove(this))
				throw new Exception("Internal error: Was not associated with a mission.");
		}

		private void OnContactShipAdded(object? sender, Ship ship)
		{
			if (ship.AI?.GetPendingMissionRewards() is MissionList missionList)
				missionList.AddMission(Mission);
		}

		private void OnContactShipRemoved(object? sender, Ship ship)
		{
			if (ship.AI?.GetPendingMissionRewards() is MissionList missionList)
				missionList.RemoveMission(Mission);
		}

		private void OnContactShipKilled(object? sender, EventArgs e)
		{
			Fail();
		}

		private void OnSwitchingSimulation(object? sender, EventArgs e)
		{
			// Runs before the simulation is left, so the mission is removed from the list of the
			// simulation that is ending. OnSwitchedSimulation then adds it to the new one only
			// when the new node is the contact node.
			if (Mission.Game.CurrentMapNode != null && Mission.Game.Sim != null && Mission.Game.CurrentMapNode.UniqueID == ContactNodeID)
				((CareerSimModeManager)Mission.Game.Sim.Mode)?.SimGlobalPendingRewards.RemoveMission(Mission);
		}

		private void OnSwitchedSimulation(object? sender, EventArgs e)
		{
			if (Mission.Game.CurrentMapNode != null && Mission.Game.Sim != null && Mission.Game.CurrentMapNode.UniqueID == ContactNodeID)
				((CareerSimModeManager)Mission.Game.Sim.Mode)?.SimGlobalPendingRewards.AddMission(Mission);
		}

		/// <summary>
		/// A fixed per-type value, hashed presumably alongside the fields above.
		/// </summary>
		protected override int GetTypeIntegrityHash() => 568716;

		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "ReceiveRewards")]
		[TrackMultipleReferences]
		[ReflectivePortableHashing(Explicit = true)]
		public class Spawner : ObjectiveSpawner
		{
			[PortableHash]
			[Serialize(Optional = true)]
			public SpawnedObjectSearch? ContactShipTag;

			[PortableHash]
			[Serialize(Optional = true)]
			public SpawnedObjectSearch? ContactShipAreaTag;

			/// <summary>
			/// With ContactShipTag, the tagged object nearest the search rules at loc becomes a
			/// ship target in the simulation's node. Otherwise the simulation's node itself is the
			/// contact. Never reports invalid.
			/// </summary>
			protected override Objective CreateObjectiveImpl(SimRoot sim, Mission mission, Rand rand, SpawnedObjectCollection objects, Vector2 loc, out bool invalid)
			{
				ReceiveRewardsObjective o;
				if (ContactShipTag != null)
				{
					var contactShip = objects.FindObject(ContactShipTag, loc, rand);
					var contactShipID = new ObjectiveTargetShip(sim.Game, sim.MapNode.UniqueID, contactShip.UniqueID!.Value);

					o = new ReceiveRewardsObjective(contactShipID);
				}
				else
				{
					o = new ReceiveRewardsObjective(sim.MapNode.UniqueID);
				}

				// The area tag is optional. It supplies the POI used for area display and
				// focusing.
				if (ContactShipAreaTag != null)
					o.POIDoodadID = objects.FindObject(ContactShipAreaTag, loc, rand).UniqueID;

				invalid = false;

				return o;
			}
		}
	}
}
