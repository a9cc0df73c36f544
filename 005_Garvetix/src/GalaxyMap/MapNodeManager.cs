using System;
using System.Collections;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Simulation.Cameras;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Geometry.Containers2D;
using Halfling.Gui;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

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

		private MapNode _nodeUnderCursor;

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
		}

		/// <summary>
		/// Unregisters all nodes currently contained by this instance.
		/// </summary>
		public void Clear()
		{
			_nodesByLoc.Clear();
			_nodesByHex.Clear();
			_nodeTree.Clear();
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
