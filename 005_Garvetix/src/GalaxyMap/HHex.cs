using System;
using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.GalaxyMap
{
	/// <summary>
	/// The coordinate of one hexagon of the galaxy map, in axial form (Q along the X axis, R
	/// along the down-right diagonal). Hexagons are pointy-topped and the centers of neighbouring
	/// hexagons are one map unit apart, so a cell reaches half a unit from its center to each edge.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	struct HHex : IEquatable<HHex>
	{
		public static readonly HHex Zero = new HHex(0, 0);

		static readonly float s_sqrt3 = MathF.Sqrt(3f);

		/// <summary>
		/// The six neighbours' offsets, counter-clockwise from the one on the right.
		/// </summary>
		static readonly HHex[] s_directions =
		{
			new HHex(1, 0), new HHex(1, -1), new HHex(0, -1),
			new HHex(-1, 0), new HHex(-1, 1), new HHex(0, 1),
		};

		[Serialize]
		public int Q;
		[Serialize]
		public int R;

		public HHex(int q, int r)
		{
			Q = q;
			R = r;
		}

		/// <summary>
		/// The third cube coordinate; Q + R + S is always zero.
		/// </summary>
		public int S => -Q - R;

		/// <summary>
		/// Gets the hexagon that contains <paramref name="point"/>, and moves the point to that
		/// hexagon's center.
		/// </summary>
		public static HHex FromPoint(ref Vector2 point)
		{
			// Fractional axial coordinates, then rounded in cube space so the hexagon found is the
			// one whose center is nearest.
			float q = point.X - point.Y / s_sqrt3;
			float r = point.Y * 2f / s_sqrt3;
			float s = -q - r;

			int rq = (int)MathF.Round(q);
			int rr = (int)MathF.Round(r);
			int rs = (int)MathF.Round(s);
			float dq = MathF.Abs(rq - q);
			float dr = MathF.Abs(rr - r);
			float ds = MathF.Abs(rs - s);
			if (dq > dr && dq > ds)
			{
				rq = -rr - rs;
			}
			else if (dr > ds)
			{
				rr = -rq - rs;
			}

			var hex = new HHex(rq, rr);
			point = hex.ToPoint();
			return hex;
		}

		/// <summary>
		/// Gets the center of this hexagon in map space.
		/// </summary>
		public Vector2 ToPoint()
		{
			return new Vector2(Q + R * 0.5f, R * s_sqrt3 / 2f);
		}

		/// <summary>
		/// The number of steps between neighbours from this hexagon to <paramref name="other"/>.
		/// </summary>
		public int DistanceTo(HHex other)
		{
			return (Math.Abs(Q - other.Q) + Math.Abs(R - other.R) + Math.Abs(S - other.S)) / 2;
		}

		/// <summary>
		/// Gets this hexagon and every one at most <paramref name="range"/> steps from it, ring by
		/// ring outward.
		/// </summary>
		public IEnumerable<HHex> GetInRange(int range)
		{
			yield return this;
			for (int radius = 1; radius <= range; radius++)
			{
				// Each ring starts radius steps out in the fifth direction and walks its six sides.
				var hex = this + s_directions[4] * radius;
				for (int side = 0; side < 6; side++)
				{
					for (int step = 0; step < radius; step++)
					{
						yield return hex;
						hex += s_directions[side];
					}
				}
			}
		}

		public static HHex operator +(HHex a, HHex b) => new HHex(a.Q + b.Q, a.R + b.R);

		public static HHex operator -(HHex a, HHex b) => new HHex(a.Q - b.Q, a.R - b.R);

		public static HHex operator *(HHex a, int factor) => new HHex(a.Q * factor, a.R * factor);

		public static bool operator ==(HHex a, HHex b) => a.Q == b.Q && a.R == b.R;

		public static bool operator !=(HHex a, HHex b) => !(a == b);

		public bool Equals(HHex other) => this == other;

		public override bool Equals(object obj) => obj is HHex other && this == other;

		public override int GetHashCode() => HashCode.Combine(Q, R);

		public override string ToString() => $"({Q}, {R})";
	}
}
