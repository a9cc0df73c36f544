using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;

namespace Halfling.Geometry
{
  /// <summary>
  /// The fields, constants and the point-as-shape members of Vector2.
  /// </summary>
  public partial struct Vector2 : ISector<Vector2>, IBaseSerializable<ObjectTextSerializer, IOTNode>, IBaseSerializable<ObjectBitsSerializer, OBNode>, IBaseContentDeserializable<ObjectTextSerializer, IOTNode>, IBaseContentDeserializable<ObjectBitsSerializer, OBNode>
  {
    public static readonly Vector2 Zero = new Vector2(0f, 0f);
    public static readonly Vector2 One;
    public static readonly Vector2 Half;

    [Serialize]
    public float X;
    [Serialize]
    public float Y;

    /// <summary>
    /// Same as Length.
    /// </summary>
    public readonly float Magnitude
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => Length;
    }

    public readonly float MagnitudeSquared
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => LengthSquared;
    }

    /// <summary>
    /// This vector scaled to length 1; the zero vector stays zero rather than becoming NaN.
    /// </summary>
    public readonly Vector2 Normalize()
    {
      var len = Length;
      return len == 0 ? Zero : new Vector2(X / len, Y / len);
    }

    /// <summary>
    /// This vector shortened to at most maxLength; shorter vectors are returned as they are.
    /// </summary>
    public readonly Vector2 Truncate(float maxLength)
    {
      var len = Length;
      return len > maxLength && len > 0 ? this * (maxLength / len) : this;
    }

    public readonly Vector2 Abs() => new(MathF.Abs(X), MathF.Abs(Y));

    public static Vector2 Abs(in Vector2 v) => v.Abs();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float DistanceTo(in Vector2 v) => MathF.Sqrt(DistanceSquaredTo(in v));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float DistanceSquaredTo(in Vector2 v)
    {
      var dx = X - v.X;
      var dy = Y - v.Y;
      return dx * dx + dy * dy;
    }

    /// <summary>
    /// Same as DistanceSquaredTo.
    /// </summary>
    public readonly float SqrDist(in Vector2 v) => DistanceSquaredTo(in v);

    /// <summary>
    /// This point moved toward `target` by `distance` (away when negative). It may pass the target.
    /// </summary>
    public readonly Vector2 TranslateToward(in Vector2 target, float distance) => this + (target - this).Normalize() * distance;

    /// <summary>
    /// Negative radians for clockwise.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly Vector2 RotateAround(in Vector2 point, float radians) => (this - point).RotateAroundOrigin(radians) + point;

    /// <summary>
    /// The direction toward the nearest point of the line.
    /// </summary>
    public readonly Direction DirectionTo(in Line line) => DirectionTo(line.FindClosestPoint(in this));

    public static Vector2 Lerp(in Vector2 from, in Vector2 to, float t) => new(Mathx.Lerp(from.X, to.X, t), Mathx.Lerp(from.Y, to.Y, t));

    /// <summary>
    /// Moves from `from` to `to` along a circular arc that turns through `angle` radians, as a
    /// body turning while it moves would; with a zero angle this is a straight Lerp.
    /// </summary>
    public static Vector2 ArcLerp(in Vector2 from, in Vector2 to, float angle, float t)
    {
      if (MathF.Abs(angle) < 1e-6f)
        return Lerp(in from, in to, t);
      t = Mathx.Clamp01(t);
      // The chord from-to subtends `angle` on a circle; its center lies on the chord's bisector.
      var chord = to - from;
      var half = chord / 2;
      var dist = half.Length / MathF.Tan(angle / 2);
      var center = from + half + half.Normalize().Perp() * dist;
      return from.RotateAround(in center, angle * t);
    }

    public static Vector2 AverageOf(IEnumerable<Vector2> points)
    {
      if (points == null) throw new ArgumentNullException(nameof(points));
      var sum = Zero;
      var count = 0;
      foreach (var p in points)
      {
        sum += p;
        count++;
      }
      return count == 0 ? Zero : sum / count;
    }

    public static Vector2 Transform(in Vector2 v, in System.Numerics.Matrix4x4 m) => System.Numerics.Vector2.Transform(v, m);
    public static Vector2 TransformNormal(in Vector2 v, in System.Numerics.Matrix4x4 m) => System.Numerics.Vector2.TransformNormal(v, m);

    #region Point as a shape

    /// <summary>
    /// A point contains only itself, or a shape that has shrunk to it.
    /// </summary>
    public readonly bool Contains(in Vector2 v) => this == v;
    readonly bool IShapeMethods<Circle>.Contains(in Circle c) => c.Radius <= 0 && c.Center == this;
    readonly bool IShapeMethods<Rect>.Contains(in Rect r) => r.Width == 0 && r.Height == 0 && r.Location == this;
    readonly bool IShapeMethods<RotRect>.Contains(in RotRect rr) => rr.Width == 0 && rr.Height == 0 && rr.Corner1 == this;
    readonly bool IShapeMethods<Sector>.Contains(in Sector s) => s.Circle.Radius <= 0 && s.Circle.Center == this;
    readonly bool IShapeMethods<Segment>.Contains(in Segment s) => s.Point1 == this && s.Point2 == this;
    readonly bool IShapeMethods<Vector2>.ContainedBy(in Vector2 v) => this == v;
    readonly bool IShapeMethods<Vector2>.IntersectsWith(in Vector2 v) => this == v;
    readonly IShape? IShapeMethods<Vector2>.FindIntersection(in Vector2 v) => this == v ? this : null;

    #endregion
  }
}
