using System;
using System.Collections;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Geometry.Containers2D;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Events;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.GalaxyMap
{
	/// <summary>
	/// Represents a scene component that maintains a set of nodes for a map.
	/// </summary>
	class MapNodeManager : SceneComponent, IReadOnlyCollection<MapNode>
	{
		/// <summary>
		/// Location is the unique key: two nodes cannot share a point, and AddNode throws if they
		/// do.
		/// </summary>
		private readonly Dictionary<Vector2, MapNode> _nodesByLoc = new Dictionary<Vector2, MapNode>();

		/// <summary>
		/// Groups nodes by hex, so one hex can hold several nodes.
		/// </summary>
		private readonly MultiDictionary<HHex, MapNode> _nodesByHex =
			new MultiDictionary<HHex, MapNode>(true);

		private readonly GeoTree<MapNode, Vector2> _nodeTree = new GeoTree<MapNode, Vector2>();

		/// <summary>
		/// Finds nodes by their unique ID, which is fixed when a node is made or loaded.
		/// </summary>
		private readonly Dictionary<ObjectID, MapNode> _nodesByID = new Dictionary<ObjectID, MapNode>();

		private MapNode _nodeUnderCursor;
		private MapNode _pressedNode;
		private NodeToolTip _toolTip;
		private MapNode _destNode;
		private Time _destSetTime;
		private readonly TextRenderer _nodeText;

		/// <summary>
		/// How far from a node or a connection, in screen pixels, the cursor still counts as over
		/// it.
		/// </summary>
		private const float CURSOR_PICK_PIXELS = 16f;

		/// <summary>
		/// Raised after a node was added.
		/// </summary>
		public event EventHandler<MapNode> NodeAdded;

		/// <summary>
		/// Raised after a node was removed.
		/// </summary>
		public event EventHandler<MapNode> NodeRemoved;

		/// <summary>
		/// Gets the map that this instance belongs to.
		/// </summary>
		public MapRoot Map { get; }

		public GameRoot Game
		{
			get { return Map.Game; }
		}

		public MapRules Rules
		{
			get { return Map.Rules; }
		}

		/// <summary>
		/// Gets the node used for the specified location.
		/// </summary>
		/// <param name="loc">The location used by the node to get.</param>
		/// <returns>The node at the specified location if one is used, else <c>null</c>.</returns>
		public MapNode this[Vector2 loc]
		{
			get
			{
				MapNode node;
				_nodesByLoc.TryGetValue(loc, out node);
				return node;
			}
		}

		/// <summary>
		/// Gets the node with the specified unique ID.
		/// </summary>
		/// <param name="id">The <see cref="MapNode.UniqueID"/> of the node to get.</param>
		/// <returns>The node with that ID if this instance contains one, else <c>null</c>.</returns>
		public MapNode this[ObjectID id]
		{
			get
			{
				MapNode node;
				_nodesByID.TryGetValue(id, out node);
				return node;
			}
		}

		/// <summary>
		/// Gets the number of nodes currently contained by this instance.
		/// </summary>
		public int NodeCount
		{
			get { return _nodesByLoc.Count; }
		}

		#region IReadOnlyCollection<MapNode> Members

		int IReadOnlyCollection<MapNode>.Count
		{
			get { return this.NodeCount; }
		}

		#endregion

		public MapNodeManager(MapRoot map)
		{
			if (map == null)
			{
				throw new ArgumentNullException(nameof(map));
			}

			this.Map = map;
			// Drawn above the hex grid, which uses bucket 0.
			this.RenderBucket = 10;
			_nodeText = new TextRenderer("", IntRect.Zero, PerformanceMode.Dynamic)
			{
				Font = WidgetRules.Instance.ShadowFont,
				HAlignment = HAlignment.Center,
				VAlignment = VAlignment.Top,
				Clip = false,
				UseOrthographicTransforms = true,
				XmlFormatting = true,
			};
		}

		/// <summary>
		/// Registers a node with this manager that this instance should control.
		/// </summary>
		/// <param name="node">The node to register.</param>
		public void AddNode(MapNode node)
		{
			if (node == null)
			{
				throw new ArgumentNullException(nameof(node));
			}
			if (node.Game != this.Game)
			{
				throw new ArgumentException("The specified node was not created for this game.", nameof(node));
			}

			// All three indexes must change together. If a duplicate location throws on the first
			// Add, the other indexes are left as they were.
			_nodesByLoc.Add(node.Location, node);
			_nodesByHex.Add(node.Hex, node);

			_nodeTree.Add(node, node.Location);
			_nodesByID[node.UniqueID] = node;
			NodeAdded?.Invoke(this, node);
		}

		/// <summary>
		/// Removes a previously-registered node for this instance.
		/// </summary>
		/// <param name="node">The node to remove.</param>
		public void RemoveNode(MapNode node)
		{
			if (node == null)
			{
				throw new ArgumentNullException(nameof(node));
			}

			MapNode existingNode;
			_nodesByLoc.TryGetValue(node.Location, out existingNode);
			// Compares by reference against the node stored at that location.
			if (node != existingNode)
			{
				throw new ArgumentException("The specified MapNode is not contained by this MapNodeManager.",
					nameof(node));
			}

			_nodesByLoc.Remove(node.Location);
			_nodesByHex.Remove(node.Hex, node);

			_nodeTree.Remove(node, node.Location);
			_nodesByID.Remove(node.UniqueID);
			NodeRemoved?.Invoke(this, node);
		}

		/// <summary>
		/// Removes a node, and with <paramref name="removeConnections"/> its connections, which
		/// otherwise still lead to it from the other nodes; with <paramref name="removeAttachedObject"/>
		/// the map object it is attached to goes too.
		/// </summary>
		public void RemoveNode(MapNode node, bool removeConnections, bool removeAttachedObject)
		{
			RemoveNode(node);
			if (removeConnections)
			{
				foreach (var other in new List<MapNode>(node.Connections))
				{
					RemoveConnection(node, other);
				}
			}
			if (removeAttachedObject && node.AttachedObject != null && Map.Objects.ContainsObject(node.AttachedObject))
			{
				Map.Objects.RemoveObject(node.AttachedObject, true);
			}
		}

		/// <summary>
		/// Moves a node, keeping the indexes by location and hex in step.
		/// </summary>
		public void MoveNode(MapNode node, Vector2 loc)
		{
			if (node == null)
			{
				throw new ArgumentNullException(nameof(node));
			}
			if (!ContainsNode(node))
			{
				throw new ArgumentException("The specified MapNode is not contained by this MapNodeManager.", nameof(node));
			}
			if (node.Location == loc)
			{
				return;
			}
			if (_nodesByLoc.ContainsKey(loc))
			{
				throw new ArgumentException("Another node already uses the specified location.", nameof(loc));
			}

			_nodesByLoc.Remove(node.Location);
			_nodesByHex.Remove(node.Hex, node);
			_nodeTree.Remove(node, node.Location);

			node.SetLocation(loc);

			_nodesByLoc.Add(node.Location, node);
			_nodesByHex.Add(node.Hex, node);
			_nodeTree.Add(node, node.Location);
		}

		/// <summary>
		/// Connects two nodes both ways; connecting nodes that already are does nothing.
		/// </summary>
		public void AddConnection(MapNode node1, MapNode node2)
		{
			if (node1 == null)
			{
				throw new ArgumentNullException(nameof(node1));
			}
			if (node2 == null)
			{
				throw new ArgumentNullException(nameof(node2));
			}
			if (node1 == node2)
			{
				throw new ArgumentException("A node cannot be connected to itself.", nameof(node2));
			}
			node1.AddConnectionTo(node2);
			node2.AddConnectionTo(node1);
		}

		public void RemoveConnection(MapNode node1, MapNode node2)
		{
			if (node1 == null)
			{
				throw new ArgumentNullException(nameof(node1));
			}
			if (node2 == null)
			{
				throw new ArgumentNullException(nameof(node2));
			}
			node1.RemoveConnectionTo(node2);
			node2.RemoveConnectionTo(node1);
		}

		/// <summary>
		/// True when a connection from <paramref name="node"/> to <paramref name="loc"/> would
		/// cross a connection between two other nodes.
		/// </summary>
		public bool HasIntersectingConnections(MapNode node, Vector2 loc)
		{
			var segment = new Segment(node.Location, loc);
			foreach (var other in this)
			{
				if (other == node)
				{
					continue;
				}
				foreach (var otherConnected in other.Connections)
				{
					if (otherConnected == node)
					{
						continue;
					}
					if (segment.IntersectsWith(new Segment(other.Location, otherConnected.Location)))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Whether the game's mode lets paths lead through <paramref name="node"/>.
		/// </summary>
		private bool IsAccessible(MapNode node)
		{
			return Game.Mode.IsMapNodeKnown(node);
		}

		/// <summary>
		/// Every node reachable from <paramref name="start"/> along connections, nearest first,
		/// with the length of the shortest way there (the sum of the connections' lengths);
		/// <paramref name="start"/> itself comes first at zero. With
		/// <paramref name="ignoreInaccessible"/>, ways never lead through nodes the mode keeps
		/// unknown.
		/// </summary>
		public IEnumerable<(MapNode Node, float Distance)> SearchAllNodesFrom(MapNode start, bool ignoreInaccessible = true)
		{
			if (start == null)
			{
				throw new ArgumentNullException(nameof(start));
			}
			var done = new HashSet<MapNode>();
			var queue = new PriorityQueue<MapNode, float>();
			queue.Enqueue(start, 0f);
			while (queue.TryDequeue(out var node, out float dist))
			{
				if (!done.Add(node))
				{
					continue;
				}
				yield return (node, dist);
				foreach (var next in node.Connections)
				{
					if (done.Contains(next) || (ignoreInaccessible && !IsAccessible(next)))
					{
						continue;
					}
					queue.Enqueue(next, dist + node.Location.DistanceTo(next.Location));
				}
			}
		}

		/// <summary>
		/// The length of the shortest way from the current node to <paramref name="node"/>, or
		/// infinity when there is none.
		/// </summary>
		public float FindDistanceTo(MapNode node, bool ignoreInaccessible)
		{
			if (node == null)
			{
				throw new ArgumentNullException(nameof(node));
			}
			var cur = Game.CurrentMapNode;
			if (cur == null)
			{
				return float.PositiveInfinity;
			}
			foreach (var (found, dist) in SearchAllNodesFrom(cur, ignoreInaccessible))
			{
				if (found == node)
				{
					return dist;
				}
			}
			return float.PositiveInfinity;
		}

		/// <summary>
		/// The shortest way from the current node to <paramref name="dest"/>, the current node
		/// first and <paramref name="dest"/> last, each hop one the mode allows, or null when there
		/// is none.
		/// </summary>
		private List<MapNode> FindPathTo(MapNode dest, bool treatUnknownNodesAsImpassable)
		{
			var cur = Game.CurrentMapNode;
			if (cur == null || dest == null)
			{
				return null;
			}
			var previous = new Dictionary<MapNode, MapNode>();
			var best = new Dictionary<MapNode, float> { [cur] = 0f };
			var queue = new PriorityQueue<MapNode, float>();
			queue.Enqueue(cur, 0f);
			while (queue.TryDequeue(out var node, out float dist))
			{
				if (dist > best[node])
				{
					continue;
				}
				if (node == dest)
				{
					var path = new List<MapNode> { dest };
					while (previous.TryGetValue(path[^1], out var prev))
					{
						path.Add(prev);
					}
					path.Reverse();
					return path;
				}
				foreach (var next in node.Connections)
				{
					// The destination itself may be unknown; only the way there must be known.
					if (treatUnknownNodesAsImpassable && next != dest && !IsAccessible(next) || !Game.Mode.CanJumpBetween(node, next))
					{
						continue;
					}
					float nextDist = dist + node.Location.DistanceTo(next.Location);
					if (!best.TryGetValue(next, out float known) || nextDist < known)
					{
						best[next] = nextDist;
						previous[next] = node;
						queue.Enqueue(next, nextDist);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// The node the first jump on the shortest way to <paramref name="dest"/> leads to, or
		/// null when there is no way or <paramref name="dest"/> is the current node.
		/// </summary>
		public MapNode GetFirstNodeInPathTo(MapNode dest, bool treatUnknownNodesAsImpassable)
		{
			var path = FindPathTo(dest, treatUnknownNodesAsImpassable);
			return path != null && path.Count > 1 ? path[1] : null;
		}

		/// <summary>
		/// True when a way along connections leads from the current node to <paramref name="node"/>.
		/// </summary>
		public bool CanJumpTo(MapNode node)
		{
			return node != null && node != Game.CurrentMapNode && FindPathTo(node, true) != null;
		}

		/// <summary>
		/// Draws the course from the current node along the shortest way to <paramref name="dest"/>.
		/// </summary>
		public void DrawCoursePath(MapNode dest)
		{
			var path = FindPathTo(dest, true);
			if (path == null)
			{
				return;
			}
			var color = Color.Lerp(Color.White, Rules.CourseLinePulseColorFactor, GetPulse(Rules.CourseLinePulseInterval));
			for (int i = 1; i < path.Count; i++)
			{
				DrawCourseLine(path[i - 1].Location, path[i].Location, color);
			}
		}

		/// <summary>
		/// Draws one leg of a course with <see cref="MapRules.CourseLine"/>, as thick as the nodes
		/// are scaled.
		/// </summary>
		public void DrawCourseLine(Vector2 from, Vector2 to, Color color)
		{
			Rules.CourseLine.Draw(from, to, color, NodeScale);
		}

		/// <summary>
		/// The scale nodes are drawn at: the camera's, up to <see cref="MapRules.MaxNodeScale"/>.
		/// </summary>
		private float NodeScale => Mathx.Min(Map.Camera.Node.WorldUniformScale, Rules.MaxNodeScale);

		/// <summary>
		/// Where <paramref name="interval"/> has got to, from 0 to 1, repeating; 0 without an
		/// interval.
		/// </summary>
		private static float GetPulse(float interval)
		{
			return interval > 0 ? (float)App.Clock.Time % interval / interval : 0f;
		}

		/// <summary>
		/// Draws the course to the destination, then each visible node (its sprite, the mode's
		/// extras and text) and the current node's and the destination's markers.
		/// </summary>
		protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			float scale = NodeScale;
			MapNode dest = Game.DestinationMapNode.Displayed;
			if (dest != _destNode)
			{
				_destNode = dest;
				_destSetTime = App.Clock.Time;
			}
			if (dest != null)
			{
				DrawCoursePath(dest);
			}

			var rot = (Direction)(Rules.NodeSpriteRotSpeed * (float)App.Clock.Time);
			using (var nodes = TempList<MapNode>.Alloc())
			using (var _ = TempStringBuilder.Alloc(out var sb))
			{
				FindNodesWithin(viewRect, nodes);
				foreach (var node in nodes)
				{
					var state = GetInputState(node);
					var color = state == NodeInputState.Pressed ? Rules.NodeSpritePressedColor
						: state == NodeInputState.Highlighted ? Rules.NodeSpriteHighlightedColor
						: Rules.NodeSpriteNormalColor;
					if (Game.Mode.ShowNodeVisited(node))
					{
						color *= Rules.NodeSpriteVisitedColorFactor;
					}
					App.Graphics.SetToMaterial(Rules.NodeSprite);
					App.Graphics.Draw(new Quad(RotRect.CenteredOn(node.Location, Rules.NodeSprite.Size * scale, rot), color, Rules.NodeSprite.UVRect));
					Game.Mode.DrawMapNodeExtras(node, scale, rot, state);

					sb.Clear();
					Game.Mode.GetMapNodeText(node, sb);
					if (sb.Length > 0)
					{
						Vector2 below = viewport.TransformScreenPointFromWorld(node.Location);
						_nodeText.Text = sb.ToString();
						_nodeText.Rect = new IntRect((int)below.X - 200, (int)below.Y + 8, 400, 100);
						_nodeText.Draw();
					}
				}
			}

			if (Game.CurrentMapNode != null)
			{
				float t = GetPulse(Rules.CurNodePulseInterval);
				DrawMarker(Rules.CurNodeSprite, Game.CurrentMapNode.Location,
					Rules.UnscaledCurNodeWorldSize * Mathx.Lerp(Rules.CurNodeBeginScale, Rules.CurNodeEndScale, t) * scale,
					Color.Lerp(Rules.CurNodeBeginColor, Rules.CurNodeEndColor, t), Direction.Zero);
			}
			if (dest != null)
			{
				float t = GetPulse(Rules.DestNodePulseInterval);
				float destScale = Mathx.Lerp(Rules.DestNodeBeginScale, Rules.DestNodeEndScale, t);
				var destColor = Color.Lerp(Rules.DestNodeBeginColor, Rules.DestNodeEndColor, t);
				// Set anew, the marker comes in from its From look over DestNodeFromTime.
				float shown = Rules.DestNodeFromTime > 0 ? Mathx.Min(1f, (App.Clock.Time - _destSetTime) / Rules.DestNodeFromTime) : 1f;
				DrawMarker(Rules.DestNodeSprite, dest.Location,
					Rules.UnscaledDestNodeWorldSize * Mathx.Lerp(Rules.DestNodeFromScale, destScale, shown) * scale,
					Color.Lerp(Rules.DestNodeFromColor, destColor, shown), (Direction)(Rules.DestNodeFromRot * (1f - shown)));
			}
		}

		private static void DrawMarker(ISprite sprite, Vector2 loc, Vector2 size, Color color, Direction rot)
		{
			App.Graphics.SetToMaterial(sprite);
			App.Graphics.Draw(new Quad(RotRect.CenteredOn(loc, size, rot), sprite.VertexColor * color, sprite.UVRect));
		}

		/// <summary>
		/// The node under the cursor is highlighted, and pressed while the click that began on it
		/// is held.
		/// </summary>
		private NodeInputState GetInputState(MapNode node)
		{
			if (node != _nodeUnderCursor)
			{
				return NodeInputState.Normal;
			}
			return node == _pressedNode && Inputs.General.UIClick.IsDown ? NodeInputState.Pressed : NodeInputState.Highlighted;
		}

		/// <summary>
		/// The world distance that <see cref="CURSOR_PICK_PIXELS"/> covers at the map camera's
		/// current zoom.
		/// </summary>
		private float CursorPickDistance => CURSOR_PICK_PIXELS * Map.Camera.Node.WorldUniformScale;

		/// <summary>
		/// The node nearest the cursor within the pick distance that passes
		/// <paramref name="filter"/>, or null.
		/// </summary>
		public MapNode GetNodeUnderCursor(Func<MapNode, bool> filter = null)
		{
			Vector2 mouse = Map.WorldMouseLoc;
			float pick = CursorPickDistance;
			MapNode closest = null;
			float closestDist = float.MaxValue;
			foreach (var node in FindNodesWithin(new Circle(mouse, pick)))
			{
				if (filter != null && !filter(node))
				{
					continue;
				}
				float dist = node.Location.DistanceTo(mouse);
				if (dist < closestDist)
				{
					closest = node;
					closestDist = dist;
				}
			}
			return closest;
		}

		/// <summary>
		/// The connection nearest the cursor within the pick distance, or null.
		/// </summary>
		public (MapNode, MapNode)? GetConnectionUnderCursor()
		{
			Vector2 mouse = Map.WorldMouseLoc;
			float pick = CursorPickDistance;
			(MapNode, MapNode)? closest = null;
			float closestDist = pick;
			var checkedNodes = new HashSet<MapNode>();
			foreach (var node in this)
			{
				checkedNodes.Add(node);
				foreach (var other in node.Connections)
				{
					// Each connection is seen from both ends; the first one is enough.
					if (checkedNodes.Contains(other))
					{
						continue;
					}
					float dist = new Segment(node.Location, other.Location).DistanceTo(mouse);
					if (dist <= closestDist)
					{
						closest = (node, other);
						closestDist = dist;
					}
				}
			}
			return closest;
		}

		/// <summary>
		/// Unregisters all nodes currently contained by this instance.
		/// </summary>
		public void Clear()
		{
			_nodesByLoc.Clear();
			_nodesByHex.Clear();
			_nodeTree.Clear();
			_nodesByID.Clear();
		}

		#region IEnumerable<MapNode> Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public IEnumerator<MapNode> GetEnumerator()
		{
			return _nodesByLoc.Values.GetEnumerator();
		}

		#endregion

		/// <summary>
		/// Gets a value that indicates whether the specified node is currently contained by this instance.
		/// </summary>
		/// <param name="node">The node to query.</param>
		/// <returns>True if the specified node exists within this instance, else false.</returns>
		public bool ContainsNode(MapNode node)
		{
			if (node == null)
			{
				throw new ArgumentNullException(nameof(node));
			}

			return this[node.Location] == node;
		}

		/// <summary>
		/// Tells if this instance uses a node at the specified location.
		/// </summary>
		/// <param name="loc">The location to query.</param>
		/// <returns>True if this instance contains a node used at the specified location, else false.</returns>
		public bool HasNodeAt(Vector2 loc)
		{
			return _nodesByLoc.ContainsKey(loc);
		}

		/// <summary>
		/// Tells if this instance uses any nodes within the specified set of hex coordinates.
		/// </summary>
		/// <param name="hex">The hex coordinate of the location to query.</param>
		/// <returns>True if any nodes exist within the specified hex, else false.</returns>
		public bool HasNodeAt(HHex hex)
		{
			return _nodesByHex.ContainsKey(hex);
		}

		/// <summary>
		/// Gets the set of all map nodes located at the specified hex coordinates.
		/// </summary>
		/// <param name="hex">The hex coordinate to query.</param>
		/// <param name="nodes">The non-null collection that receives the found nodes.</param>
		public void GetNodesAt(HHex hex, ICollection<MapNode> nodes)
		{
			if (nodes == null)
			{
				throw new ArgumentNullException(nameof(nodes));
			}

			// The hex lookup's result for an empty hex comes from MultiDictionary; no empty case
			// is handled here.
			nodes.AddRange(_nodesByHex[hex]);
		}

		/// <summary>
		/// Gets a set of all map nodes located at the specified hex coordinates.
		/// </summary>
		/// <param name="hex">The hex coordinate to query.</param>
		/// <returns>A sequence of all nodes within the specified hex coordinate.</returns>
		public IEnumerable<MapNode> GetNodesAt(HHex hex)
		{
			foreach (var node in _nodesByHex[hex])
			{
				yield return node;
			}
		}

		/// <summary>
		/// Recursively searches for nodes within the specified shape.
		/// </summary>
		/// <param name="shape">The shape that encompasses the nodes to find.</param>
		/// <param name="found">The non-null collection that receives the found nodes.</param>
		public void FindNodesWithin(I2DShape shape, ICollection<MapNode> found)
		{
			if (shape == null)
			{
				throw new ArgumentNullException(nameof(shape));
			}
			if (found == null)
			{
				throw new ArgumentNullException(nameof(found));
			}

			// Uses a pooled temporary list, released when the using block ends, so the query does
			// not allocate each call.
			using (var founds = TempList<Geo<MapNode, Vector2>>.Alloc())
			{
				this._nodeTree.FindWithin(shape, founds);
				List<Geo<MapNode, Vector2>> rawFounds = founds;
				int foundsLen = rawFounds.Count;
				for (int i = 0; i < foundsLen; i++)
				{
					found.Add(rawFounds[i].Object);
				}
			}
		}

		/// <summary>
		/// Gets a sequence of all map nodes found within the specified shape.
		/// </summary>
		/// <param name="shape">The shape that encompasses the nodes to find.</param>
		/// <returns>A sequence of all found nodes.</returns>
		public IEnumerable<MapNode> FindNodesWithin(I2DShape shape)
		{
			if (shape == null)
			{
				throw new ArgumentNullException(nameof(shape));
			}

			foreach (var node in _nodeTree.FindWithin(shape))
			{
				yield return node.Object;
			}
		}

		/// <summary>
		/// Gets the node within this instance that is closest to the specified point.
		/// </summary>
		/// <param name="point">The point to check for node proximity.</param>
		/// <returns>The node closest to the specified point.</returns>
		public MapNode GetNodeClosestTo(Vector2 point)
		{
			// A linear scan over all nodes; returns null when there are none. On equal distances
			// the first node found is kept.
			MapNode closest = null;
			float dist = float.MaxValue;

			foreach (var node in this)
			{
				float test = node.Location.DistanceTo(ref point);
				if (test < dist)
				{
					closest = node;
					dist = test;
				}
			}

			return closest;
		}

		/// <summary>
		/// Gets a random node contained by this instance.
		/// </summary>
		/// <param name="rand">The random number generator to get randomized elements from.</param>
		/// <returns>A random node selected from the contents of this instance.</returns>
		public MapNode GetRandomNode(Rand rand)
		{
			if (rand == null)
			{
				throw new ArgumentNullException(nameof(rand));
			}

			// Copies into a pooled list because SelectElement needs an indexable list.
			using (var nodes = TempList<MapNode>.Alloc())
			{
				nodes.AddRange(this);
				return rand.SelectElement(nodes);
			}
		}

		public void ReadFrom(GenericSerialReader reader)
		{
			if (reader == null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			// Unlike MapHexGrid, this clears before reading, so a failed read leaves the manager
			// empty.
			Clear();
			List<MapNode> nodes = reader.ReadFromPath<List<MapNode>>("Nodes");
			foreach (MapNode node in nodes)
			{
				// AddNode throws if a loaded node belongs to another game or repeats a location.
				AddNode(node);
			}
		}

		public void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			List<MapNode> nodes = new List<MapNode>(this);
			writer.WriteToPath("Nodes", nodes);
		}

		/// <summary>
		/// Keeps the node under the cursor while the world has the mouse; a click on it, with no map
		/// tool in hand, opens the node.
		/// </summary>
		protected override void Input(Vector2 worldMouseLoc, SceneViewport viewport, SceneRoot root)
		{
			var previous = _nodeUnderCursor;
			_nodeUnderCursor = Inputs.WorldMouseInputEnabled ? GetNodeUnderCursor() : null;
			if (_nodeUnderCursor != null && _nodeUnderCursor != previous)
			{
				App.Audio.Play(Rules.NodeHighlightSound, AudioGroups.Interface);
			}
			if (_nodeUnderCursor != null && Inputs.General.UIClick.WasPressed)
			{
				_pressedNode = _nodeUnderCursor;
				App.Audio.Play(Rules.NodePressedSound, AudioGroups.Interface);
			}
			if (_nodeUnderCursor != null && Inputs.General.UIClick.WasReleased && Game.Gui.GetSelectionState() == null)
			{
				OnNodeClicked(_nodeUnderCursor);
			}
			if (!Inputs.General.UIClick.IsDown)
			{
				_pressedNode = null;
			}

			if (_nodeUnderCursor == null)
			{
				_toolTip = null;
			}
			else if (_toolTip?.Node != _nodeUnderCursor)
			{
				_toolTip = new NodeToolTip(this, _nodeUnderCursor);
			}
			if (_toolTip != null && Game.Mode.GetMapNodeToolTip(_toolTip.Node) != null)
			{
				Game.Gui.SetGameObjectForToolTip(_toolTip, Map.Viewport);
			}
		}

		/// <summary>
		/// The tool tip of the node under the cursor: the mode's text for it.
		/// </summary>
		private sealed class NodeToolTip : IGameObjectToolTip, ITextProvider
		{
			private readonly MapNodeManager _manager;

			public MapNode Node { get; }

			public NodeToolTip(MapNodeManager manager, MapNode node)
			{
				_manager = manager;
				Node = node;
			}

			public ITextProvider ToolTipText => this;

			public RotRect WorldRect => RotRect.CenteredOn(Node.Location, _manager.Rules.NodeSprite.Size * _manager.NodeScale, Direction.Zero);

			public bool IsValid => _manager.ContainsNode(Node);

			public string Text => _manager.Game.Mode.GetMapNodeToolTip(Node) ?? "";

			public event EventHandler<ValueChangedEventArgs<string>> TextChanged { add { } remove { } }
		}

		#region Event Handling

		/// <summary>
		/// Does nothing while map interaction is blocked.
		/// </summary>
		private void OnNodeClicked(MapNode node)
		{
			if (Game.IsMapInteractionBlocked)
			{
				return;
			}

			Game.Gui.ShowMapNodeFlyOut(node);
		}

		#endregion
	}
}
