/*
 * Draws the filled border regions of faction territory on the galaxy map. Node add, remove, move
 * and faction-change events only raise a dirty flag, and Draw then refreshes the quads before
 * drawing them. The border geometry comes from circles of FactionBorderRadius around each
 * faction-held node. Where two neighbours' circles cross, a separating segment is kept when the
 * neighbour belongs to another faction or is an imaginary node. Segment endpoints are snapped
 * through a shared tolerance grid, so neighbouring nodes produce identical points that link into
 * outlines.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Factions;
using Halfling;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Geometry.Containers2D;
using Halfling.Graphics;
using Halfling.Scene2D;

namespace Garvetix.GalaxyMap
{
	internal partial class FactionBordersRenderer : SceneComponent, IDisposable
	{
		readonly MapNodeManager _nodes;

		public MapRules Rules => GameApp.Rules.GalaxyMap;

		readonly GraphicsList<Quad> _quads = new GraphicsList<Quad>(App.Graphics, PerformanceMode.Dynamic);
		bool _needsRefresh = true;

		public FactionBordersRenderer(MapNodeManager nodes)
		{
			if (nodes == null) throw new ArgumentNullException(nameof(nodes));
			_nodes = nodes;
			// Subscribes before replaying the existing nodes, so nodes already in the manager are
			// hooked up exactly like nodes added later.
			RenderBucket = 3;
			nodes.NodeAdded += OnNodeAdded;
			nodes.NodeRemoved += OnNodeRemoved;
			foreach (MapNode node in nodes)
				OnNodeAdded(null, node);
		}

		public void Dispose()
		{
			_quads.Dispose();
		}

		protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			RefreshQuads();
			// Zeroes the stencil buffer so the stencil test below starts from a clean state each
			// frame.
			App.Graphics.Clear(null, null, (byte)0);
			StencilBufferMode oldStencilMode = App.Graphics.StencilBufferMode;
			// With reference 1, a NotEqual comparison and Replace, a pixel passes only while its
			// stencil value is not 1 and is then set to 1. Overlapping quads therefore cover each
			// pixel only once. The previous mode is restored afterwards so later drawing is not
			// affected.
			App.Graphics.StencilBufferMode = new StencilBufferMode(1, 1, 1, StencilComparison.NotEqual, StencilModification.Replace);
			App.Graphics.SetToMaterial(Rules.FactionBorderSprite);
			_quads.Draw(App.Graphics);
			App.Graphics.StencilBufferMode = oldStencilMode;
		}

		/// <summary>
		/// Builds a faction ID keyed map from each border start point to its end points, so
		/// outlines can be walked point to point. Nodes with no controlling faction add nothing.
		/// Segments not flagged as borders are dropped. The single unifierMap is shared by every
		/// node, so segments from neighbouring nodes snap onto the same points.
		/// </summary>
		private Dictionary<ID<FactionRules>, Dictionary<Vector2, List<Vector2>>> GetAllBorderSegments()
		{
			var segments = new Dictionary<ID<FactionRules>, Dictionary<Vector2, List<Vector2>>>();
			var unifierMap = new Dictionary<IntVector2, List<(Vector2, Vector2)>>();
			GeoTree<object, Vector2> imaginaryNodes = GetImaginaryNodes();
			foreach (MapNode node in _nodes)
			{
				ID<FactionRules>? controllingFaction = node.ControllingFaction;
				if (controllingFaction.HasValue)
				{
					ID<FactionRules> faction = controllingFaction.Value;
					if (!segments.TryGetValue(faction, out var factionSegments))
						segments.Add(faction, factionSegments = new Dictionary<Vector2, List<Vector2>>());
					List<(Segment, bool)> borderSegments = GetBorderSegments(node, unifierMap, imaginaryNodes);
					foreach (var (segment, isBorder) in borderSegments)
					{
						if (isBorder)
						{
							if (!factionSegments.TryGetValue(segment.Point1, out var endPoints))
								factionSegments.Add(segment.Point1, endPoints = new List<Vector2>());
							endPoints.Add(segment.Point2);
						}
					}
				}
			}
			return segments;
		}

		private List<(Vector2, bool)> GetOrderedAdjacentNodes(MapNode node, GeoTree<object, Vector2> imaginaryNodes)
		{
			var adjacent = new List<(Vector2, bool)>();
			Vector2 nodeLoc = node.Location;
			ID<FactionRules>? faction = node.ControllingFaction;
			// Two circles of radius r can only meet when their centres are within 2r, so with r =
			// 10 the search radius is 20.
			var searchCircle = new Circle(ref nodeLoc, Rules.FactionBorderRadius * 2f);
			foreach (MapNode other in _nodes.FindNodesWithin(searchCircle))
			{
				if (other != node)
					adjacent.Add((other.Location, faction != other.ControllingFaction));
			}
			foreach (Geo<object, Vector2> imaginary in imaginaryNodes.FindWithin(searchCircle, uint.MaxValue, null))
				adjacent.Add((imaginary.Position, true));
			// Sorts neighbours by direction from this node, giving an angular sweep around it.
			adjacent.Sort((a, b) => nodeLoc.DirectionTo(ref a.Item1).CompareTo(nodeLoc.DirectionTo(ref b.Item1)));
			return adjacent;
		}

		private Segment? GetSegmentSeparating(Vector2 nodeLoc, Vector2 otherNodeLoc)
		{
			float radius = Rules.FactionBorderRadius;
			var nodeCircle = new Circle(ref nodeLoc, radius);
			var otherCircle = new Circle(ref otherNodeLoc, radius);
			// The segment joins the points where the two perimeters cross. The result is nullable,
			// so callers must handle the case where no segment is returned.
			return nodeCircle.FindPerimeterIntersection(ref otherCircle);
		}

		/// <summary>
		/// Uses a grid hash with cells one tolerance wide, so any earlier point within tolerance
		/// lies in the 3×3 block of cells around this point's cell. It returns the unified value of
		/// the nearest earlier point closer than the tolerance, or the point itself if there is
		/// none. The pair is recorded either way, so later points also resolve to that first
		/// representative. For example, with tolerance 0.5, the point (1.2, 0.7) falls in cell (2,
		/// 1). An earlier point (1.3, 0.8) is 0.02 away in squared distance, which is below 0.25,
		/// so its unified value is returned.
		/// </summary>
		private Vector2 UnifyPoint(Vector2 point, Dictionary<IntVector2, List<(Vector2, Vector2)>> unifierMap)
		{
			float tolerance = Rules.FactionBorderPointUnifyTolerance;
			float toleranceSquared = tolerance.Squared();
			var key = new IntVector2((int)Mathx.Floor(point.X / tolerance), (int)Mathx.Floor(point.Y / tolerance));

			void _AddPoint(Vector2 newLoc)
			{
				if (!unifierMap.TryGetValue(key, out var points))
					unifierMap.Add(key, points = new List<(Vector2, Vector2)>());
				points.Add((point, newLoc));
			}

			Vector2 bestPoint = point;
			float bestDistSquared = toleranceSquared;
			for (int y = key.Y - 1; y <= key.Y + 1; y++)
			{
				for (int x = key.X - 1; x <= key.X + 1; x++)
				{
					if (unifierMap.TryGetValue(new IntVector2(x, y), out var points))
					{
						foreach (var (original, unified) in points)
						{
							float distSquared = original.DistanceSquaredTo(ref point);
							if (distSquared < bestDistSquared)
							{
								bestPoint = unified;
								bestDistSquared = distSquared;
							}
						}
					}
				}
			}
			_AddPoint(bestPoint);
			return bestPoint;
		}

		private void OnNodeAdded(object sender, MapNode node)
		{
			_needsRefresh = true;
			node.Moved += OnNodeChanged;
			node.ControllingFactionChanged += OnNodeChanged;
		}

		private void OnNodeRemoved(object sender, MapNode node)
		{
			_needsRefresh = true;
			node.Moved -= OnNodeChanged;
			node.ControllingFactionChanged -= OnNodeChanged;
		}

		private void OnNodeChanged(object sender, EventArgs e)
		{
			_needsRefresh = true;
		}

		/// <summary>
		/// Given the incoming edge p0→p1, this picks the candidate whose direction to p1 has the
		/// smallest positive angle to the incoming direction. This chooses a consistent turn when
		/// an outline branches. An empty list returns the zero vector.
		/// </summary>
		internal static Vector2 FindNextBorderPoint(Vector2 p0, Vector2 p1, List<Vector2> list)
		{
			Direction incomingDir = p0.DirectionTo(ref p1);
			Angle bestAngle = (Angle)float.PositiveInfinity;
			Vector2 bestPoint = default(Vector2);
			foreach (Vector2 candidate in list)
			{
				Direction candidateDir = candidate.DirectionTo(ref p1);
				Angle angle = candidateDir.PositiveAngleTo(incomingDir);
				if ((float)angle < (float)bestAngle)
				{
					bestAngle = angle;
					bestPoint = candidate;
				}
			}
			return bestPoint;
		}
	}
}
