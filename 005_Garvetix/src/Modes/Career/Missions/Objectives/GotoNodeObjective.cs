/*
 * Tracks a mission objective that completes when the player arrives at one map node. The node is
 * stored by ID and looked up in Map.Nodes on each query. Arrival is checked whenever the game
 * switches simulation, and OverridePrereqs reports success if the player is already at the node. A
 * ship is associated with the objective when its FTL gate leads to that node.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Garvetix.GalaxyMap;
using Garvetix.Ships;
using Garvetix.Ships.Special;
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using Garvetix.Localization;

namespace Garvetix.Modes.Career.Missions.Objectives
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "GotoNode")]
	class GotoNodeObjective : Objective
	{
		[Serialize]
		public ObjectID MapNodeID { get; private set; }

		public override string ScriptTypeName => "GotoNode";

		public GotoNodeObjective(MapNode mapNode)
		{
			if (mapNode is null)
			{
				throw new ArgumentNullException(nameof(mapNode));
			}

			this.MapNodeID = mapNode.UniqueID;
		}

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);    
			this.MapNodeID.GetIntegrityHash(iHash);
		}

		public override Range<int>? GetTierRange(Simulation.SimRoot curSim)
		{
			MapNode node = curSim.Game.Map.Nodes[this.MapNodeID];

			// The cast assumes the game is in career mode and throws InvalidCastException
			// otherwise; the tier range comes from that mode's data for the node.
			return ((CareerGameModeManager)curSim.Game.Mode).GetMapNodeData(node).TierRange;
		}

		public override void GetDisplayLines(List<DisplayLine> lines, GameRoot game, CompletionState parentState)
		{
			DisplayLine line;
			MapNode node = game.Map.Nodes[this.MapNodeID];
			line.Text = Strings.KeyStringFmt("Objectives/GotoNodeFmt", node.Name);
			line.State = this.Completion;
			line.CanFocus = this.CanFocusDisplayLine;
			line.OnFocused = this.OnDisplayLineFocused;
			lines.Add(line);
		}

		public override bool CanFocusDisplayLine(GameRoot game)
		{
			return true;
		}

		public override void OnDisplayLineFocused(GameRoot game)
		{
			game.Map.Nodes[this.MapNodeID].FocusCamera();
		}

		public override MapNode? GetFirstMapNode(GameRoot game)
		{
			return game.Map.Nodes[this.MapNodeID];
		}

		public override bool IsShipAssociated(MetaShip ship)
		{
			// The null-conditional chain gives null for ships without a gate or without a
			// destination, and null never equals the node ID, so those ships are not associated.
			ObjectID? gateDestID = MetaFtlGate.GetGate(ship)?.DestinationNode?.UniqueID;
			ObjectID thisNodeID = this.MapNodeID;
			return gateDestID == thisNodeID;
		}

		public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
		{
			base.GetStringArgs(args, game);

			args["dest_node"] = game.Map.Nodes[this.MapNodeID].Name;
		}

		public override bool OverridePrereqs(GameRoot game)
		{
			if (base.OverridePrereqs(game))
			{
				return true;
			}
			return game.CurrentMapNode.UniqueID == this.MapNodeID;
		}

		protected override void RegisterEvents(GameRoot game, bool isLoading)
		{
			game.SwitchedSimulation += this.OnSwitchedSimulation;
		}

		protected override void UnregisterEvents(GameRoot game)
		{
			game.SwitchedSimulation -= this.OnSwitchedSimulation;
		}

		void OnSwitchedSimulation(object sender, EventArgs e)
		{
			// Reads the current node through Mission.Game rather than the sender, and completes
			// only when it matches the stored ID.
			if (this.Mission.Game.CurrentMapNode.UniqueID == this.MapNodeID)
			{
				this.Complete();
			}
		}

		protected override int GetTypeIntegrityHash()
		{
			return 43275023;
		}
	}
}
