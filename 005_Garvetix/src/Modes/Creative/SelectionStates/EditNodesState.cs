/*
 * Edits galaxy map nodes in creative mode. Create, rename and delete actions ask the user through
 * dialogs. Once confirmed, they hand an input object to the game's net manager instead of changing
 * the map directly. The nested MPInput types carry each edit as serialized properties and apply it
 * in Execute, to game.Map.Nodes or to the node itself; inputs for moving a node and setting its
 * faction are defined here too. A new node is linked to nearby nodes only when _defaultConnections
 * is set.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.SelectionStates;
using Garvetix.GalaxyMap;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Serialization;
using Halfling.Network;
using Halfling.Pooling;
using Strings = Garvetix.Localization.Strings;

namespace Garvetix.Modes.Creative.SelectionStates;

internal class EditNodesState : BaseSelectionState {
	public MapRules MapRules {
		get {
			return this.Game.Map.Rules;
		}
	}
	public CreativeModeGuiRules ModeGuiRules {
		get {
			return GameApp.Rules.CreativeMode.Gui;
		}
	}
	public ID<FactionRules>? Faction {
		get;
		set;
	}
	/// <summary>
	/// Starts false, and while false GetDefaultConnections yields nothing, so new nodes are created
	/// with no connections.
	/// </summary>
	bool _defaultConnections;
	MapNode _draggingNode;
	Vector2 _draggingNodeOffset;
	public EditNodesState(GameRoot game)
		: base(game) {
	}
	/// <summary>
	/// Clearing the drag target here keeps a drag from carrying over when this state is left and
	/// later selected again.
	/// </summary>
	public override void OnDeselected() {
		_draggingNode = null;
	}
	/// <summary>
	/// The cursor location and default connections are captured before the name dialog is awaited,
	/// so the node goes where the cursor was when the action began. The List copy makes the lazy
	/// iterator run now rather than after the dialog closes.
	/// </summary>
	async void CreateNewNode() {
		var loc = Map.WorldMouseLoc;
		var defaultConnections = new List<MapNode>(GetDefaultConnections(Map.WorldMouseLoc));
		var name = await TwoButtonTextEntryDialog.Show(
			Strings.GetText("CreativeMode/RenameNode"),
			ModeGuiRules.DefaultNewNodeNameGenerator.GenerateName(App.Rand, 30),
			null, null,
			(s) => s.Length > 0);
		// The lambda above requires non-empty text, and a null or empty result here enqueues
		// nothing.
		if(string.IsNullOrEmpty(name))
			return;
		// The seed is drawn here and serialized with the input, so Execute builds the node from
		// the same seed wherever it runs.
		var input = new MPCreateMapNodeInput(loc, Faction, name, App.Rand.UInt64());
		input.Connections.AddRange(defaultConnections);
		this.Game.NetManager.EnqueueInput(input);
	}
	/// <summary>
	/// MaxTextLength 30 matches the length passed to the name generator in CreateNewNode. Only
	/// Response1 with non-empty text enqueues a rename.
	/// </summary>
	async void RenameNode(MapNode node) {
		var dialog = new TwoButtonTextEntryDialog(Strings.GetText("CreativeMode/RenameNode"), node.Name, null, null, (s) => s.Length > 0);
		dialog.TextEditField.MaxTextLength = 30;
		await App.Director.PushState(dialog);
		if(dialog.Response == TwoButtonDialog.DialogResponse.Response1 && !string.IsNullOrEmpty(dialog.Text)) {
			this.Game.NetManager.EnqueueInput(new MPRenameMapNodeInput(node, dialog.Text));
		}
	}
	async void DeleteNode(MapNode node) {
		// The current map node cannot be deleted: the user gets a one-button notice instead of a
		// confirmation, and MPDeleteMapNodeInput.Execute checks again when the input runs.
		if(node != this.Game.CurrentMapNode) {
			var response = await TwoButtonDialog.Show(Strings.FormatText("CreativeMode/EditNodeDeleteConfirmFmt", node.Name));
			if(response == TwoButtonDialog.DialogResponse.Response1) {
				this.Game.NetManager.EnqueueInput(new MPDeleteMapNodeInput(node));
			}
		} else {
			OneButtonDialog.Show(Strings.GetText("CreativeMode/EditNodeDeleteCurNode"));
		}
	}
	/// <summary>
	/// Lazily yields the nodes inside a circle of DefaultNewNodeConnectionDistance around loc. Any
	/// node for which HasIntersectingConnections reports true against loc is skipped.
	/// </summary>
	IEnumerable<MapNode> GetDefaultConnections(Vector2 loc) {
		if(_defaultConnections) {
			var circle = new Circle(ref loc, ModeGuiRules.DefaultNewNodeConnectionDistance);
			foreach(var node in this.Map.Nodes.FindNodesWithin(circle)) {
				if(!this.Map.Nodes.HasIntersectingConnections(node, loc)) {
					yield return node;
				}
			}
		}
	}
	[ReflectiveSerialization(Explicit = true), SerialDerivedType("MoveMapNode")]
	public class MPMoveMapNodeInput : MPInput {
		[Serialize]
		public MapNode Node {
			get;
			private set;
		}
		[Serialize]
		public Vector2 Location {
			get;
			private set;
		}
		public MPMoveMapNodeInput(MapNode node, Vector2 loc) {
			if(node == null)
				throw new ArgumentNullException("node");
			this.Node = node;
			this.Location = loc;
		}
		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false) {
			if(this.Node != null) {
				game.Map.Nodes.MoveNode(this.Node, this.Location);
			}
		}
	}
	[ReflectiveSerialization(Explicit = true), SerialDerivedType("CreateMapNode")]
	public class MPCreateMapNodeInput : MPInput {
		/// <summary>
		/// Connections has no setter, so the list is created with the instance and filled by adding
		/// to it, as CreateNewNode does after construction.
		/// </summary>
		[Serialize(ReadContentOnly = true)]
		public List<MapNode> Connections {
			get;
		} = new List<MapNode>();
		[Serialize]
		public Vector2 Location {
			get;
			private set;
		}
		[Serialize]
		public ID<FactionRules>? Faction {
			get;
			private set;
		}
		[Serialize]
		public string Name {
			get;
			private set;
		}
		[Serialize]
		public ulong SimSeed {
			get;
			private set;
		}
		private MPCreateMapNodeInput() { }
		public MPCreateMapNodeInput(Vector2 loc, ID<FactionRules>? faction, string name, ulong simSeed) {
			if(name == null)
				throw new ArgumentNullException("name");
			this.Location = loc;
			this.Faction = faction;
			this.Name = name;
			this.SimSeed = simSeed;
		}
		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false) {
			// The node is added to the map before any connection to it is made. A given faction is
			// set at strength 1, and null entries in Connections are skipped.
			var node = new MapNode(game, Location, Name, SimSeed);
			if(Faction.HasValue){
				node.SetFactionStrength(Faction.Value, 1);
			}
			game.Map.Nodes.AddNode(node);
			foreach(var conn in Connections) {
				if(conn != null) {
					game.Map.Nodes.AddConnection(node, conn);
				}
			}
		}
	}
	[ReflectiveSerialization(Explicit = true), SerialDerivedType("RenameMapNode")]
	public class MPRenameMapNodeInput : MPInput {
		[Serialize]
		public MapNode Node {
			get;
			private set;
		}
		[Serialize]
		public string Name {
			get;
			private set;
		}
		public MPRenameMapNodeInput(MapNode node, string name) {
			if(node == null)
				throw new ArgumentNullException("node");
			if(name == null)
				throw new ArgumentNullException("name");
			this.Node = node;
			this.Name = name;
		}
		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false) {
			if(this.Node != null) {
				this.Node.Name = this.Name;
			}
		}
	}
	[ReflectiveSerialization(Explicit = true), SerialDerivedType("SetMapNodeFaction")]
	public class MPSetMapNodeFactionInput : MPInput {
		[Serialize]
		public MapNode Node {
			get;
			private set;
		}
		[Serialize]
		public ID<FactionRules>? Faction {
			get;
			private set;
		}
		public MPSetMapNodeFactionInput(MapNode node, ID<FactionRules>? faction) {
			if(node == null)
				throw new ArgumentNullException("node");
			this.Node = node;
			this.Faction = faction;
		}
		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false) {
			if(this.Node != null) {
				// A null faction clears every faction strength on the node instead of setting one.
				if(Faction.HasValue) {
					this.Node.SetFactionStrength(Faction.Value, 1);
				} else {
					this.Node.ClearAllFactionStrengths();
				}
			}
		}
	}
	[ReflectiveSerialization(Explicit = true), SerialDerivedType("DeleteMapNode")]
	public class MPDeleteMapNodeInput : MPInput {
		[Serialize]
		public MapNode Node {
			get;
			private set;
		}
		public MPDeleteMapNodeInput(MapNode node) {
			if(node == null)
				throw new ArgumentNullException("node");
			this.Node = node;
		}
		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false) {
			// The current node is checked again at execution, since it may differ from the one
			// DeleteNode compared against.
			if(this.Node != null && this.Node != game.CurrentMapNode) {
				game.Map.Nodes.RemoveNode(Node, true, true);
			}
		}
	}
}
