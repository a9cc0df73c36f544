/*
 * Maps integer triangle coordinates on an infinite triangular grid to world-space geometry and to
 * neighbouring triangles. The parity of X + Y decides whether a triangle points up or down, and
 * that choice drives the centre offset, the corner layout and the neighbour offsets. Corner
 * positions come from the private static GetCorner using the centre and orientation. Edges and
 * adjacency are built from those corners and from the per-orientation offset tables in GetAtCorner
 * and GetAtEdge. Only X and Y are stored, so all geometry is recomputed on each call.
 */
using System;
using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Nebulas;

/// <summary>
/// Identifies a triangle in the triangular grid of nebulae.
/// </summary>
/// <remarks>
/// Nebulae are arranged in an infinite triangular grid. Each triangle has 3 corners and 3 edges.
/// Each triangle is on one of two alternating rows, meaning that a triangle that is right-side-up along one edge will be
/// upside-down along one of the other edges.
/// </remarks>
[ReflectiveSerialization(Explicit = true)]
internal record struct TriCoord : IComparable<TriCoord>
{
	public const float WIDTH = 1;
	public const float HALF_WIDTH = 0.5f;

	public const float HEIGHT = 0.8660254f; // sqrt(3)/2
	public const float INV_HEIGHT = 1.1547005f; // 2/sqrt(3)

	/// <summary>
	/// CENTER_TO_CORNER + CENTER_TO_EDGE = 0.57735 + 0.28868 = 0.86603 = HEIGHT, so a triangle
	/// spans one row height from apex to flat edge.
	/// </summary>
	public const float CENTER_TO_CORNER = 0.57735026f; // 1/sqrt(3)
	public const float CENTER_TO_EDGE = 0.28867513f; // 0.5/sqrt(3)

	/// <summary>
	/// Shifting down triangles by this amount keeps both orientations in the same row in one
	/// vertical band. Up (0,0) and down (1,0) both span y from -0.577 to 0.289.
	/// </summary>
	public const float DOWN_Y_OFFSET = -CENTER_TO_EDGE;

	/// <summary>
	/// With Explicit serialization, only these two fields are written; orientation and geometry are
	/// rebuilt from them.
	/// </summary>
	[Serialize] public int X;
	[Serialize] public int Y;

	public TriCoord(int X, int Y)
	{
		this.X = X;
		this.Y = Y;
	}

	/// <summary>
	/// Neighbours along a row alternate orientation, since X steps by 1. Masking with &amp; 1 also
	/// gives the right parity for negative sums, e.g. (0,-1) is down.
	/// </summary>
	public bool IsUp => ((X + Y) & 1) == 0;

	/// <summary>
	/// X advances by half a width per step because up and down triangles interleave. For example,
	/// (1,0) is down with centre (0.5, -0.289).
	/// </summary>
	public Vector2 Center
	{
		get
		{
			if (IsUp)
				return new Vector2(X * HALF_WIDTH, Y * HEIGHT);
			else
				return new Vector2(X * HALF_WIDTH, Y * HEIGHT + DOWN_Y_OFFSET);
		}
	}

	public Vector2 GetCorner(int index) => GetCorner(index, Center, IsUp);

	public void GetCorners(out Vector2 corner0, out Vector2 corner1, out Vector2 corner2)
	{
		Vector2 center = Center;
		bool isUp = IsUp;
		corner0 = GetCorner(0, center, isUp);
		corner1 = GetCorner(1, center, isUp);
		corner2 = GetCorner(2, center, isUp);
	}

	public IEnumerable<Vector2> GetCorners()
	{
		Vector2 center = Center;
		bool isUp = IsUp;
		yield return GetCorner(0, center, isUp);
		yield return GetCorner(1, center, isUp);
		yield return GetCorner(2, center, isUp);
	}

	public Segment GetEdge(int index) => GetEdge(index, Center, IsUp);

	public void GetEdges(out Segment edge0, out Segment edge1, out Segment edge2)
	{
		GetCorners(out Vector2 corner0, out Vector2 corner1, out Vector2 corner2);
		edge0 = new(corner0, corner1);
		edge1 = new(corner1, corner2);
		edge2 = new(corner2, corner0);
	}

	public IEnumerable<Segment> GetEdges()
	{
		GetCorners(out Vector2 corner0, out Vector2 corner1, out Vector2 corner2);
		yield return new(corner0, corner1);
		yield return new(corner1, corner2);
		yield return new(corner2, corner0);
	}

	/// <summary>
	/// Returns the triangle touching only at the given corner, on the opposite side. For up (0,0),
	/// corner 0 at (0,-0.577) is the apex of down (0,-1), which is that triangle's corner 2.
	/// </summary>
	public TriCoord GetAtCorner(int index)
	{
		if (IsUp)
		{
			switch (index)
			{
				case 0: return new TriCoord(X, Y - 1);
				case 1: return new TriCoord(X + 2, Y + 1);
				case 2: return new TriCoord(X - 2, Y + 1);
				default: throw new ArgumentOutOfRangeException(nameof(index));
			}
		}
		else
		{
			switch (index)
			{
				case 0: return new TriCoord(X - 2, Y - 1);
				case 1: return new TriCoord(X + 2, Y - 1);
				case 2: return new TriCoord(X, Y + 1);
				default: throw new ArgumentOutOfRangeException(nameof(index));
			}
		}
	}

	/// <summary>
	/// Neighbour index matches edge index. Edge i runs from corner i to corner (i+1) mod 3. For
	/// example, up (0,0) edge 0 is shared with down (1,0).
	/// </summary>
	public TriCoord GetAtEdge(int index)
	{
		if (IsUp)
		{
			switch (index)
			{
				case 0: return new TriCoord(X + 1, Y);
				case 1: return new TriCoord(X, Y + 1);
				case 2: return new TriCoord(X - 1, Y);
				default: throw new ArgumentOutOfRangeException(nameof(index));
			}
		}
		else
		{
			switch (index)
			{
				case 0: return new TriCoord(X, Y - 1);
				case 1: return new TriCoord(X + 1, Y);
				case 2: return new TriCoord(X - 1, Y);
				default: throw new ArgumentOutOfRangeException(nameof(index));
			}
		}
	}

	/// <summary>
	/// With corners included, each corner adds its opposite triangle and the two edge neighbours of
	/// that triangle that flank it. For up (0,0), corner 0 adds (0,-1), (-1,-1) and (1,-1),
	/// completing the six triangles around that vertex. The triangle itself is never yielded.
	/// </summary>
	public IEnumerable<TriCoord> GetAllAdjacent(bool includeCorners)
	{
		yield return GetAtEdge(0);
		yield return GetAtEdge(1);
		yield return GetAtEdge(2);
		if (includeCorners)
		{
			if (IsUp)
			{
				yield return GetAtCorner(0);
				yield return GetAtCorner(0).GetAtEdge(2);
				yield return GetAtCorner(0).GetAtEdge(1);
				yield return GetAtCorner(1);
				yield return GetAtCorner(1).GetAtEdge(0);
				yield return GetAtCorner(1).GetAtEdge(2);
				yield return GetAtCorner(2);
				yield return GetAtCorner(2).GetAtEdge(1);
				yield return GetAtCorner(2).GetAtEdge(0);
			}
			else
			{
				yield return GetAtCorner(0);
				yield return GetAtCorner(0).GetAtEdge(0);
				yield return GetAtCorner(0).GetAtEdge(1);
				yield return GetAtCorner(1);
				yield return GetAtCorner(1).GetAtEdge(1);
				yield return GetAtCorner(1).GetAtEdge(2);
				yield return GetAtCorner(2);
				yield return GetAtCorner(2).GetAtEdge(2);
				yield return GetAtCorner(2).GetAtEdge(0);
			}
		}
	}

	/// <summary>
	/// Orders by X first, then by Y, so (0,5) sorts before (1,-3).
	/// </summary>
	public int CompareTo(TriCoord other)
	{
		int cp = X.CompareTo(other.X);
		if (cp != 0)
			return cp;
		else
			return Y.CompareTo(other.Y);
	}

	public readonly void Deconstruct(out int X, out int Y)
	{
		X = this.X;
		Y = this.Y;
	}

	/// <summary>
	/// Up triangles put corner 0 at the apex below the centre and corners 1 and 2 on the flat edge
	/// above it. Down triangles mirror this, with corner 2 at the apex.
	/// </summary>
	private static Vector2 GetCorner(int index, in Vector2 center, bool isUp)
	{
		if (isUp)
		{
			switch (index)
			{
				case 0: return new Vector2(center.X, center.Y - CENTER_TO_CORNER);
				case 1: return new Vector2(center.X + HALF_WIDTH, center.Y + CENTER_TO_EDGE);
				case 2: return new Vector2(center.X - HALF_WIDTH, center.Y + CENTER_TO_EDGE);
				default: throw new ArgumentOutOfRangeException(nameof(index));
			}
		}
		else
		{
			switch (index)
			{
				case 0: return new Vector2(center.X - HALF_WIDTH, center.Y - CENTER_TO_EDGE);
				case 1: return new Vector2(center.X + HALF_WIDTH, center.Y - CENTER_TO_EDGE);
				case 2: return new Vector2(center.X, center.Y + CENTER_TO_CORNER);
				default: throw new ArgumentOutOfRangeException(nameof(index));
			}
		}
	}

	private static Segment GetEdge(int index, in Vector2 center, bool isUp)
	{
		switch (index)
		{
			case 0:
			{
				Vector2 c0 = GetCorner(0, center, isUp), c1 = GetCorner(1, center, isUp);
				return new Segment(c0, c1);
			}
			case 1:
			{
				Vector2 c0 = GetCorner(1, center, isUp), c1 = GetCorner(2, center, isUp);
				return new Segment(c0, c1);
			}
			case 2:
			{
				Vector2 c0 = GetCorner(2, center, isUp), c1 = GetCorner(0, center, isUp);
				return new Segment(c0, c1);
			}
			default: throw new ArgumentOutOfRangeException(nameof(index));
		}
	}
}
