/*
 * Places a saved ship as an FTL gate that links the current map node to one of its connections.
 * The rotate input steps through the connections in order of direction from the current node. The
 * chosen node labels the cursor and sets the ship's rotation. It also becomes the target of the
 * FtlGate component added through CreateSpecialComponents.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.SelectionStates;
using Garvetix.GalaxyMap;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Special;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Gui.Components.Text;
using Halfling.Geometry;
using Halfling.Pooling;

namespace Garvetix.Modes.Creative.SelectionStates;

internal class PlaceFtlGateState : PlaceSavedShipState {
	public FtlGateDoodadRules Rules {
		get;
		
	}
	int _connectionIndex;
	public PlaceFtlGateState(FtlGateDoodadRules rules, GameRoot game, ShipFile shipFile, ITextProvider shipName)
		: base(game, shipFile, shipName) {
		this.Rules = rules;
	}
	public override void Input() {
		if(Inputs.CreativeMode.RotateFtlGate.WasPressed) {
			// The index is incremented and then stored back wrapped by the connection count, which
			// keeps the counter from growing without bound. It is -1 when the current node has no
			// connections, and then no label, rotation or gate is produced.
			_connectionIndex++;
			_connectionIndex = GetConnectionIndex();
		}
		base.Input();
	}
	public override void DrawOverlay() {
		base.DrawOverlay();
		if(ShipPrototype == null) return;
		var node = GetConnectionNode();
		if(node != null) {
			DrawTextUnderCursor(Strings.FormatText("CreativeMode/FtlGateConnectionFmt", node.Name));
		}
	}
	protected override Direction? GetShipRotation() {
		if(ShipPrototype == null) return null;
		var node = GetConnectionNode();
		if(node != null) {
			// Subtracting the prototype's FlightDirection turns the ship so that its flight
			// direction points from the current node toward the target.
			return this.Game.CurrentMapNode.Location.DirectionTo(node.Location) - this.ShipPrototype.FlightDirection;
		}
		return null;
	}
	int GetConnectionIndex() {
		return this.Game.CurrentMapNode.Connections.Count > 0 ? Mathx.Wrap(_connectionIndex, this.Game.CurrentMapNode.Connections.Count) : -1;
	}
	MapNode GetConnectionNode() {
		var index = GetConnectionIndex();
		if(index >= 0) {
			// A pooled copy is sorted by direction from the current node, so index order follows
			// angle and the node's own Connections list is left unchanged. The using block returns
			// the copy even on the early return.
			using(var sorted = TempList<MapNode>.Alloc(this.Game.CurrentMapNode.Connections)) {
				sorted.Sort((n1, n2) => this.Game.CurrentMapNode.Location.DirectionTo(n1.Location).CompareTo(this.Game.CurrentMapNode.Location.DirectionTo(n2.Location)));
				return sorted[index];
			}
		}
		return null;
	}
	protected override void CreateSpecialComponents(List<SpecialShipComponent> specialComponents) {
		var node = GetConnectionNode();
		if(node != null) {
			specialComponents.Add(new FtlGate(node, Rules.JumpEffectsSource, Rules.ID));
		}
	}
}
