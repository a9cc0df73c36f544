using System;
using System.Collections.Generic;

using Halfling.Geometry;
using Halfling.Timing;

namespace Halfling.Random
{
	/// <summary>
	/// A source of random values. A subclass supplies 64 random bits at a time (UInt64) and the
	/// reseeding; every other value is built from those bits, so two generators in the same state
	/// give the same values on every machine.
	/// Ranges given as (min, max) include min and exclude max for real numbers, and include both
	/// ends for integers.
	/// </summary>
	public abstract class Rand
	{
		/// <summary>
		/// 64 random bits.
		/// </summary>
		public abstract ulong UInt64();

		/// <summary>
		/// Restarts the sequence from a seed; the same seed gives the same sequence.
		/// </summary>
		public abstract void Reseed(ulong seed);

		/// <summary>
		/// Restarts the sequence from an unpredictable seed.
		/// </summary>
		public void Reseed()
		{
			this.Reseed(CryptoRand.Instance.UInt64());
		}

		public uint UInt32() => (uint)(this.UInt64() >> 32);

		public ushort UInt16() => (ushort)(this.UInt64() >> 48);

		/// <summary>
		/// A non-negative int.
		/// </summary>
		public int Int32() => (int)(this.UInt64() >> 33);

		public long Int64() => (long)(this.UInt64() >> 1);

		/// <summary>
		/// An int in [min, max], both ends included. Throws when max is less than min.
		/// </summary>
		public int Int32(int min, int max)
		{
			if (max < min)
				throw new ArgumentOutOfRangeException(nameof(max), "max must not be less than min.");
			var span = (ulong)((long)max - min) + 1;
			return (int)(min + (long)this.Below(span));
		}

		public int Int32(Range<int> range) => this.Int32(range.Min, range.Max);

		/// <summary>
		/// A uint in [min, max], both ends included. Throws when max is less than min.
		/// </summary>
		public uint UInt32(uint min, uint max)
		{
			if (max < min)
				throw new ArgumentOutOfRangeException(nameof(max), "max must not be less than min.");
			return min + (uint)this.Below((ulong)(max - min) + 1);
		}

		/// <summary>
		/// Like Int32(min, max), but a max below min gives min instead of throwing.
		/// </summary>
		public int SafeRange(int min, int max) => max <= min ? min : this.Int32(min, max);

		/// <summary>
		/// A value in [0, bound), without the bias of a plain modulo.
		/// </summary>
		ulong Below(ulong bound)
		{
			if (bound == 0) return this.UInt64();
			var limit = ulong.MaxValue - (ulong.MaxValue % bound);
			ulong r;
			do r = this.UInt64(); while (r >= limit);
			return r % bound;
		}

		public bool Boolean() => (this.UInt64() >> 63) != 0;

		/// <summary>
		/// A double in [0, 1).
		/// </summary>
		public double Double() => (this.UInt64() >> 11) * (1.0 / (1UL << 53));

		/// <summary>
		/// A float in [0, 1).
		/// </summary>
		public float Single() => (this.UInt64() >> 40) * (1f / (1 << 24));

		/// <summary>
		/// A float in [min, max); min itself when min equals max.
		/// </summary>
		public float Single(float min, float max)
		{
			var value = min + (max - min) * this.Single();
			// Rounding can carry a value just below max up onto max.
			return value < max || max <= min ? value : MathF.BitDecrement(max);
		}

		public float Single(Range<float> range) => this.Single(range.Min, range.Max);

		/// <summary>
		/// Same as Single(min, max).
		/// </summary>
		public float Flt(float min, float max) => this.Single(min, max);

		/// <summary>
		/// Any direction, uniformly.
		/// </summary>
		public Direction Direction() => (Direction)(this.Single() * Mathx.TwoPi - MathF.PI);

		/// <summary>
		/// An angle in [0, 2π).
		/// </summary>
		public Angle Angle() => new Angle(this.Single() * Mathx.TwoPi);

		public Angle Angle(Angle min, Angle max) => new Angle(this.Single(min, max));

		public Angle Angle(Range<Angle> range) => this.Angle(range.Min, range.Max);

		/// <summary>
		/// A time in [0, max).
		/// </summary>
		public Time Time(Time max) => (Time)(this.Double() * max);

		public Time Time(Time min, Time max) => (Time)(min + this.Double() * (max - min));

		public Time Time(Range<Time> range) => this.Time(range.Min, range.Max);

		public Vector2 Vector2(Range<Vector2> range)
			=> new Vector2(this.Single(range.Min.X, range.Max.X), this.Single(range.Min.Y, range.Max.Y));

		public Vector3 Vector3(Range<Vector3> range)
			=> new Vector3(this.Single(range.Min.X, range.Max.X), this.Single(range.Min.Y, range.Max.Y), this.Single(range.Min.Z, range.Max.Z));

		public Vector4 Vector4(Range<Vector4> range)
			=> new Vector4(this.Single(range.Min.X, range.Max.X), this.Single(range.Min.Y, range.Max.Y),
				this.Single(range.Min.Z, range.Max.Z), this.Single(range.Min.W, range.Max.W));

		public IntVector2 IntVector2(Range<IntVector2> range)
			=> new IntVector2(this.Int32(range.Min.X, range.Max.X), this.Int32(range.Min.Y, range.Max.Y));

		public IntVector3 IntVector3(Range<IntVector3> range)
			=> new IntVector3(this.Int32(range.Min.X, range.Max.X), this.Int32(range.Min.Y, range.Max.Y), this.Int32(range.Min.Z, range.Max.Z));

		public IntVector4 IntVector4(Range<IntVector4> range)
			=> new IntVector4(this.Int32(range.Min.X, range.Max.X), this.Int32(range.Min.Y, range.Max.Y),
				this.Int32(range.Min.Z, range.Max.Z), this.Int32(range.Min.W, range.Max.W));

		/// <summary>
		/// A point on the straight piece between a and b.
		/// </summary>
		public Vector2 PointBetween(in Vector2 a, in Vector2 b) => a + (b - a) * this.Single();

		/// <summary>
		/// A point inside the rectangle, uniformly.
		/// </summary>
		public Vector2 PointInside(in Rect rect)
			=> new Vector2(rect.X + this.Single() * rect.Width, rect.Y + this.Single() * rect.Height);

		/// <summary>
		/// Same as <see cref="PointInside(in Rect)"/>.
		/// </summary>
		public Vector2 PointInRect(in Rect rect) => this.PointInside(in rect);

		/// <summary>
		/// A point inside the turned rectangle, uniformly.
		/// </summary>
		public Vector2 PointInside(in RotRect rr)
			=> new Vector2(rr.Rect.X + this.Single() * rr.Rect.Width, rr.Rect.Y + this.Single() * rr.Rect.Height)
				.RotateAround(in rr.Location, rr.Rotation);

		/// <summary>
		/// A point inside the circle, uniformly over its area.
		/// </summary>
		public Vector2 PointInside(in Circle circle)
		{
			var r = circle.Radius * MathF.Sqrt(this.Single());
			return circle.Center + Halfling.Geometry.Vector2.FromAngle(this.Single() * Mathx.TwoPi) * r;
		}

		/// <summary>
		/// A point inside the sector, uniformly over its area.
		/// </summary>
		public Vector2 PointInside(in Sector sector)
		{
			var r = sector.Circle.Radius * MathF.Sqrt(this.Single());
			var dir = sector.Arc.NearEdge + this.Single() * (float)sector.Arc.Width;
			return sector.Circle.Center + Halfling.Geometry.Vector2.FromAngle(dir) * r;
		}

		/// <summary>
		/// A point inside a shape of any of the area types; other shapes throw NotSupportedException.
		/// </summary>
		public Vector2 PointInside(IShape shape)
		{
			switch (shape)
			{
				case Rect r: return this.PointInside(in r);
				case RotRect rr: return this.PointInside(in rr);
				case Circle c: return this.PointInside(in c);
				case Sector s: return this.PointInside(in s);
				case Halfling.Geometry.Vector2 v: return v;
				case Segment seg: return this.PointBetween(seg.Point1, seg.Point2);
			}
			throw new NotSupportedException($"No random point inside a {shape?.GetType().Name}.");
		}

		/// <summary>
		/// One element, each equally likely. Throws on an empty collection.
		/// </summary>
		public T SelectElement<T>(IEnumerable<T> items)
		{
			if (items == null) throw new ArgumentNullException(nameof(items));
			if (items is IList<T> list)
				return list[this.Int32(0, CheckedCount(list.Count) - 1)];
			if (items is IReadOnlyList<T> roList)
				return roList[this.Int32(0, CheckedCount(roList.Count) - 1)];
			var copy = new List<T>(items);
			return copy[this.Int32(0, CheckedCount(copy.Count) - 1)];
		}

		static int CheckedCount(int count)
		{
			if (count == 0)
				throw new InvalidOperationException("Cannot select an element of an empty collection.");
			return count;
		}

		/// <summary>
		/// Removes one element, each equally likely, and returns it. Throws on an empty list.
		/// </summary>
		public T RemoveElement<T>(IList<T> list)
		{
			if (list == null) throw new ArgumentNullException(nameof(list));
			var i = this.Int32(0, CheckedCount(list.Count) - 1);
			var item = list[i];
			list.RemoveAt(i);
			return item;
		}

		/// <summary>
		/// Shuffles the list in place, every order equally likely.
		/// </summary>
		public void RandomizeOrder<T>(IList<T> list)
		{
			if (list == null) throw new ArgumentNullException(nameof(list));
			for (int i = list.Count - 1; i > 0; i--)
			{
				var j = this.Int32(0, i);
				(list[i], list[j]) = (list[j], list[i]);
			}
		}
	}
}
