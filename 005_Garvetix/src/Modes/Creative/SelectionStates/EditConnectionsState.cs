/*
 * Lets the user link map nodes by pressing the use-tool input on one node and releasing it on
 * another, or unlink them by pressing on an existing connection. Input stores the node where a
 * drag starts in _draggingFromNode. DrawMapUnderlay reads that same field each frame to draw the
 * pending line and a hint under the cursor. Changes are not applied to the map here. They are
 * queued through the net manager as MPInput commands, and each command's Execute adds or removes
 * the connection. A drag is cancelled on deselect, on a press away from any node, or whenever the
 * tool input is not held.
 */
using System;
using Garvetix.GalaxyMap;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.SelectionStates;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Graphics;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.SelectionStates
{
	internal class EditConnectionsState : BaseSelectionState
	{
		/// <summary>
		/// Node where the current drag began, or null when no drag is in progress.
		/// </summary>
		private MapNode? _draggingFromNode;
		public MapRules MapRules => Game.Map.Rules;
		public CreativeModeGuiRules ModeGuiRules => GameApp.Rules.CreativeMode.Gui;

		public EditConnectionsState(GameRoot game)
			: base(game)
		{
		}

		public override void OnDeselected()
		{
			_draggingFromNode = null;
		}

		public override void DrawMapUnderlay(float scale)
		{
			if (Game.Gui.Reacted)
				return;

			// Because of the filter in GetNodeUnderCursor, a node found here is never the drag
			// start or a node already linked to it, so the line and release hint only show over
			// valid targets.
			MapNode? nodeUnderCursor = GetNodeUnderCursor();
			if (nodeUnderCursor != null)
			{
				if (_draggingFromNode != null)
				{
					App.Graphics.SetToMaterial(null);
					App.Graphics.Draw(new Seg(_draggingFromNode.Location, nodeUnderCursor.Location, ModeGuiRules.DefaultNewNodeConnectionLineColor));
					DrawTextUnderCursor(Strings.GetText("CreativeMode/ReleaseConnectionHover"));
				}
				else
				{
					DrawTextUnderCursor(Strings.GetText("CreativeMode/AddConnectionHover"));
				}
			}
			else
			{
				if (_draggingFromNode != null)
				{
					App.Graphics.SetToMaterial(null);
					App.Graphics.Draw(new Seg(_draggingFromNode.Location, Map.WorldMouseLoc, ModeGuiRules.DefaultNewNodeConnectionLineColor));
				}
				else
				{
					var connectionUnderCursor = Map.Nodes.GetConnectionUnderCursor();
					// Hover text and the delete line are drawn only when the lookup deconstructs
					// into two nodes, meaning a connection is actually under the cursor.
					if (connectionUnderCursor is not (MapNode node1, MapNode node2))
						return;

					ModeGuiRules.DeleteConnectionLine.Draw(node1.Location, node2.Location, Color.White, Map.Camera.Node.WorldUniformScale, 0f, true, true);
					DrawTextUnderCursor(Strings.GetText("CreativeMode/DeleteConnectionHover"));
				}
			}
		}

		public override void Input()
		{
			MapNode? nodeUnderCursor = GetNodeUnderCursor();
			if (nodeUnderCursor != null)
			{
				if (Inputs.Game.UseTool.WasPressed)
				{
					_draggingFromNode = nodeUnderCursor;
				}
				else if (Inputs.Game.UseTool.WasReleased && _draggingFromNode != null)
				{
					// _draggingFromNode is not cleared here; the held check at the end of Input
					// clears it once the tool input is no longer held.
					Game.NetManager.EnqueueInput(new MPCreateMapNodeConnectionInput(_draggingFromNode, nodeUnderCursor));
				}
			}
			else
			{
				if (Inputs.Game.UseTool.WasPressed)
				{
					var connectionUnderCursor = Map.Nodes.GetConnectionUnderCursor();
					if (connectionUnderCursor is (MapNode node1, MapNode node2))
					{
						Game.NetManager.EnqueueInput(new MPDeleteMapNodeConnectionInput(node1, node2));
					}
					// A press on empty space cancels any drag, whether or not a connection was
					// hit.
					_draggingFromNode = null;
				}
			}
			// This catches releases over empty space or over a filtered-out node, which neither
			// branch above handles, so no stale start node carries into the next press.
			if (!Inputs.Game.UseTool)
			{
				_draggingFromNode = null;
			}
		}

		/// <summary>
		/// Excludes the drag start and every node already connected to it, so a release can never
		/// queue a self-link or a duplicate; with no drag in progress every node qualifies.
		/// </summary>
		private MapNode? GetNodeUnderCursor()
			=> Map.Nodes.GetNodeUnderCursor(n => n != _draggingFromNode && (_draggingFromNode == null || !n.IsConnectedTo(_draggingFromNode)));

		/// <summary>
		/// Networked command carrying both endpoints. The constructor rejects null nodes, and
		/// Execute checks both properties again before adding the connection.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "CreateMapNodeConnection")]
		public class MPCreateMapNodeConnectionInput : MPInput
		{
			[Serialize]
			public MapNode Node1 { get; private set; }
			[Serialize]
			public MapNode Node2 { get; private set; }

			public MPCreateMapNodeConnectionInput(MapNode node1, MapNode node2)
			{
				if (node1 is null)
					throw new ArgumentNullException(nameof(node1));
				if (node2 is null)
					throw new ArgumentNullException(nameof(node2));

				Node1 = node1;
				Node2 = node2;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				if (Node1 is not null && Node2 is not null)
					game.Map.Nodes.AddConnection(Node1, Node2);
			}
		}

		/// <summary>
		/// Same shape as the create command, except that Execute removes the connection between the
		/// two nodes.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "DeleteMapNodeConnection")]
		public class MPDeleteMapNodeConnectionInput : MPInput
		{
			[Serialize]
			public MapNode Node1 { get; private set; }
			[Serialize]
			public MapNode Node2 { get; private set; }

			public MPDeleteMapNodeConnectionInput(MapNode node1, MapNode node2)
			{
				if (node1 is null)
					throw new ArgumentNullException(nameof(node1));
				if (node2 is null)
					throw new ArgumentNullException(nameof(node2));

				Node1 = node1;
				Node2 = node2;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				if (Node1 is not null && Node2 is not null)
					game.Map.Nodes.RemoveConnection(Node1, Node2);
			}
		}
	}
}
