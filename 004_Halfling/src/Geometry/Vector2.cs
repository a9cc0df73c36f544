/*
 * A two-component float vector that also acts as a point shape in the geometry system. It provides
 * arithmetic, comparison, rotation, projection and distance queries, conversions, serialization to
 * ObjectText, binary and ObjectBits, an inline editor and swizzle properties. For a shape query
 * against another shape, the point usually asks that shape's own Contains or DistanceTo about
 * itself; the general IShape case goes through GeometryHelpers. Most members are readonly and
 * return new values. X and Y are changed in place only by the constructors, the three
 * ReadContentFrom methods, the editor fields bound by ref, and the XY and YX setters.
 */
using System;
using System.Drawing;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using Halfling.Developer.Editing;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;

namespace Halfling.Geometry
{
  [ReflectiveSerialization(Explicit = true)]
  public partial struct Vector2 : IComparable, IFormattable, IBinarySerializable, IBaseSerializable<BinarySerializer, BinaryWriter>, IBinaryContentDeserializable, IBaseContentDeserializable<BinarySerializer, BinaryReader>
  {
    /// <summary>
    /// Runs once, before the type's static members are first used, so Half and One hold (0.5, 0.5)
    /// and (1, 1) from then on.
    /// </summary>
    static Vector2()
    {
      Half = new Vector2(0.5f, 0.5f);
      One = new Vector2(1f, 1f);
    }

    /// <summary>
    /// Euclidean length, for example (3, 4) gives sqrt(9 + 16) = 5.
    /// </summary>
    public readonly float Length
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => Mathx.Sqrt(X * X + Y * Y);
    }

    /// <summary>
    /// Same sum without the square root, so comparisons by magnitude avoid the sqrt cost; (3, 4)
    /// gives 25.
    /// </summary>
    public readonly float LengthSquared
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => X * X + Y * Y;
    }

    /// <summary>
    /// A point has no extent, so its bounding rect is built from X, Y and two zero sizes.
    /// </summary>
    readonly Rect IBounded2DShape.BoundingRect
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => new Rect(X, Y, 0, 0);
    }

    /// <summary>
    /// A point is its own center.
    /// </summary>
    readonly Vector2 IBounded2DShape.Center
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => this;
    }

    /// <summary>
    /// Angle of the vector measured from the positive X axis via Atan2(Y, X), cast to Direction;
    /// the zero vector passes (0, 0) to Atan2.
    /// </summary>
    public readonly Direction Direction
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (Direction)Mathx.Atan2(Y, X);
    }

    /// <summary>
    /// Negative Y counts as Top, so Y grows downward, matching IsAbove and IsBelow. A zero
    /// component falls on the Right or Bottom side: (-1, 0) is BottomLeft and (0, 0) is
    /// BottomRight.
    /// </summary>
    public readonly Quadrant Quadrant
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        if (X < 0)
          return Y < 0 ? Quadrant.TopLeft : Quadrant.BottomLeft;
        return Y < 0 ? Quadrant.TopRight : Quadrant.BottomRight;
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vector2(float x, float y)
    {
      X = x;
      Y = y;
    }

    /// <summary>
    /// Puts the same value in both components, so new Vector2(2) is (2, 2).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vector2(float xy)
    {
      X = xy;
      Y = xy;
    }

    /// <summary>
    /// Lets callers write var (x, y) = v.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly void Deconstruct(out float x, out float y)
    {
      x = X;
      y = Y;
    }

    /// <summary>
    /// Only a boxed Vector2 can compare equal; any other object, including null, gives false.
    /// </summary>
    public readonly override bool Equals(object? obj) => obj is Vector2 a && Equals(a);

    /// <summary>
    /// float.Equals treats NaN as equal to NaN, unlike the == operator below, so a vector holding
    /// NaN equals itself here but not under ==. This keeps Equals consistent with GetHashCode for
    /// dictionary keys.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool Equals(in Vector2 v) => X.Equals(v.X) && Y.Equals(v.Y);
    bool IEquatable<Vector2>.Equals(Vector2 v) => Equals(v);

    /// <summary>
    /// Unboxes with a cast, so a non-Vector2 argument throws InvalidCastException and null throws
    /// NullReferenceException.
    /// </summary>
    readonly int IComparable.CompareTo(object obj) => CompareTo((Vector2)obj);
    /// <summary>
    /// Orders by X first and uses Y only to break ties: (1, 5) sorts before (2, 0), and (1, 2)
    /// before (1, 3).
    /// </summary>
    public readonly int CompareTo(in Vector2 v)
    {
      var result = X.CompareTo(v.X);
      return result != 0 ? result : Y.CompareTo(v.Y);
    }
    int IComparable<Vector2>.CompareTo(Vector2 v) => CompareTo(v);


    /// <summary>
    /// Folds the component hashes in order with the 17/23 multiply-add, so swapped vectors such as
    /// (1, 2) and (2, 1) usually hash differently.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly override int GetHashCode()
    {
      int hash = 17;
      hash = hash * 23 + X.GetHashCode();
      hash = hash * 23 + Y.GetHashCode();
      return hash;
    }

    #region Shape Methods

    /// <summary>
    /// The general IShape case defers to GeometryHelpers, which picks the handling for the concrete
    /// shape.
    /// </summary>
    readonly bool IShapeMethods<IShape>.Contains(in IShape s) => GeometryHelpers.Contains<Vector2>(this, s);
    /// <summary>
    /// A point is never treated as containing a Line or Ray; these return false without any test.
    /// </summary>
    readonly bool IShapeMethods<Line>.Contains(in Line line) => false;
    readonly bool IShapeMethods<Ray>.Contains(in Ray ray) => false;

    /// <summary>
    /// This point lies inside another shape exactly when that shape's Contains accepts it, so each
    /// typed overload below asks the other shape.
    /// </summary>
    readonly bool IShapeMethods<IShape>.ContainedBy(in IShape s) => GeometryHelpers.ContainedBy<Vector2>(this, s);
    readonly bool IShapeMethods<Circle>.ContainedBy(in Circle circle) => circle.Contains(this);
    readonly bool IShapeMethods<Line>.ContainedBy(in Line line) => line.Contains(this);
    readonly bool IShapeMethods<Ray>.ContainedBy(in Ray ray) => ray.Contains(this);
    readonly bool IShapeMethods<Rect>.ContainedBy(in Rect rect) => rect.Contains(this);
    readonly bool IShapeMethods<RotRect>.ContainedBy(in RotRect rr) => rr.Contains(this);
    readonly bool IShapeMethods<Sector>.ContainedBy(in Sector sector) => sector.Contains(this);
    readonly bool IShapeMethods<Segment>.ContainedBy(in Segment segment) => segment.Contains(this);

    /// <summary>
    /// For a point, touching a shape and lying in it are the same test, so every typed overload
    /// reuses the other shape's Contains.
    /// </summary>
    readonly bool IShapeMethods<IShape>.IntersectsWith(in IShape s) => GeometryHelpers.IntersectsWith<Vector2>(this, s);
    readonly bool IShapeMethods<Circle>.IntersectsWith(in Circle circle) => circle.Contains(this);
    readonly bool IShapeMethods<Line>.IntersectsWith(in Line line) => line.Contains(this);
    readonly bool IShapeMethods<Ray>.IntersectsWith(in Ray ray) => ray.Contains(this);
    readonly bool IShapeMethods<Rect>.IntersectsWith(in Rect rect) => rect.Contains(this);
    readonly bool IShapeMethods<RotRect>.IntersectsWith(in RotRect rr) => rr.Contains(this);
    readonly bool IShapeMethods<Sector>.IntersectsWith(in Sector sector) => sector.Contains(this);
    readonly bool IShapeMethods<Segment>.IntersectsWith(in Segment segment) => segment.Contains(this);

    /// <summary>
    /// The overlap of a point with any shape is either the point itself, returned as an IShape, or
    /// nothing (null).
    /// </summary>
    readonly IShape? IShapeMethods<IShape>.FindIntersection(in IShape s) => GeometryHelpers.FindIntersection<Vector2>(this, s);
    readonly IShape? IShapeMethods<Circle>.FindIntersection(in Circle circle) => circle.Contains(this) ? this : null;
    readonly IShape? IShapeMethods<Line>.FindIntersection(in Line line) => line.Contains(this) ? this : null;
    readonly IShape? IShapeMethods<Ray>.FindIntersection(in Ray ray) => ray.Contains(this) ? this : null;
    readonly IShape? IShapeMethods<Rect>.FindIntersection(in Rect rect) => rect.Contains(this) ? this : null;
    readonly IShape? IShapeMethods<RotRect>.FindIntersection(in RotRect rr) => rr.Contains(this) ? this : null;
    readonly IShape? IShapeMethods<Sector>.FindIntersection(in Sector sector) => sector.Contains(this) ? this : null;
    readonly IShape? IShapeMethods<Segment>.FindIntersection(in Segment segment) => segment.Contains(this) ? this : null;

    /// <summary>
    /// These explicit interface members only forward to the public overloads, so distance logic
    /// stays in one place per shape type.
    /// </summary>
    float IShapeMethods<IShape>.DistanceTo(in IShape s) => DistanceTo(in s);
    float IShapeMethods<IShape>.DistanceSquaredTo(in IShape s) => DistanceSquaredTo(in s);
    float IShapeMethods<Circle>.DistanceTo(in Circle s) => DistanceTo(in s);
    float IShapeMethods<Circle>.DistanceSquaredTo(in Circle s) => DistanceSquaredTo(in s);
    float IShapeMethods<Line>.DistanceTo(in Line s) => DistanceTo(in s);
    float IShapeMethods<Line>.DistanceSquaredTo(in Line s) => DistanceSquaredTo(in s);
    float IShapeMethods<Ray>.DistanceTo(in Ray s) => DistanceTo(in s);
    float IShapeMethods<Ray>.DistanceSquaredTo(in Ray s) => DistanceSquaredTo(in s);
    float IShapeMethods<Rect>.DistanceTo(in Rect s) => DistanceTo(in s);
    float IShapeMethods<Rect>.DistanceSquaredTo(in Rect s) => DistanceSquaredTo(in s);
    float IShapeMethods<RotRect>.DistanceTo(in RotRect s) => DistanceTo(in s);
    float IShapeMethods<RotRect>.DistanceSquaredTo(in RotRect s) => DistanceSquaredTo(in s);
    float IShapeMethods<Sector>.DistanceTo(in Sector s) => DistanceTo(in s);
    float IShapeMethods<Sector>.DistanceSquaredTo(in Sector s) => DistanceSquaredTo(in s);
    float IShapeMethods<Segment>.DistanceTo(in Segment s) => DistanceTo(in s);
    float IShapeMethods<Segment>.DistanceSquaredTo(in Segment s) => DistanceSquaredTo(in s);
    float IShapeMethods<Vector2>.DistanceTo(in Vector2 s) => DistanceTo(in s);
    float IShapeMethods<Vector2>.DistanceSquaredTo(in Vector2 s) => DistanceSquaredTo(in s);

    #endregion
    /// <summary>
    /// Quarter turn giving (-Y, X): (1, 0) becomes (0, 1) and (0, 1) becomes (-1, 0), the same
    /// result as Rotate90(1).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly Vector2 Perp() => new(-Y, X);

    readonly IShape I2DShape.RotateAround(in Vector2 point, float radians) => RotateAround(point, radians);

    /// <summary>
    /// Applies the rotation matrix [cos -sin; sin cos]; rotating (1, 0) by π/2 gives roughly (0,
    /// 1), with small float error in the zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly Vector2 RotateAroundOrigin(float radians)
    {
      Mathx.SinCos(radians, out var sin, out var cos);
      return new Vector2(X * cos - Y * sin, X * sin + Y * cos);
    }
    readonly IShape I2DShape.RotateAroundOrigin(float radians) => RotateAroundOrigin(radians);

    /// <summary>
    /// Takes a precomputed cosine and sine (note the order: cos first), so rotating many vectors by
    /// one angle computes the trig only once.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly Vector2 RotateAroundOrigin(float cosRot, float sinRot) => new(X * cosRot - Y * sinRot, X * sinRot + Y * cosRot);

    /// <summary>
    /// Turns this vector about the origin by <paramref name="rotation"/>.
    /// </summary>
    public readonly Vector2 Transform(Direction rotation) => RotateAroundOrigin(rotation);

    /// <summary>
    /// Mathx.Wrap brings the count into the range the switch handles. Tracing (2, 1): 1 gives (-1,
    /// 2), 2 gives (-2, -1), 3 gives (1, -2), and any other value falls to the default and returns
    /// the vector unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly Vector2 Rotate90(int rotations)
    {
      rotations = Mathx.Wrap(rotations, 0, 3);
      return rotations switch
      {
        1 => new Vector2(-Y, X),
        2 => new Vector2(-X, -Y),
        3 => new Vector2(Y, -X),
        _ => this
      };
    }
    /// <summary>
    /// The general IShape overloads go through GeometryHelpers, and the typed ones below call that
    /// shape's DistanceTo with this point.
    /// </summary>
    public readonly float DistanceTo(in IShape s) => GeometryHelpers.DistanceTo<Vector2>(this, s);
    public readonly float DistanceSquaredTo(in IShape s) => GeometryHelpers.DistanceSquaredTo<Vector2>(this, s);

    /// <summary>
    /// Each typed overload asks the other shape for its distance to this point, so the metric is
    /// defined once, in the shape type.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float DistanceTo(in Segment seg) => seg.DistanceTo(this);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float DistanceSquaredTo(in Segment seg) => seg.DistanceSquaredTo(this);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float DistanceTo(in Ray ray) => ray.DistanceTo(this);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float DistanceSquaredTo(in Ray ray) => ray.DistanceSquaredTo(this);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float DistanceTo(in Line line) => line.DistanceTo(this);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float DistanceSquaredTo(in Line line) => line.DistanceSquaredTo(this);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float DistanceTo(in Circle circle) => circle.DistanceTo(this);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float DistanceSquaredTo(in Circle circle) => circle.DistanceSquaredTo(this);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float DistanceTo(in Sector sector) => sector.DistanceTo(this);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float DistanceSquaredTo(in Sector sector) => sector.DistanceSquaredTo(this);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float DistanceTo(in Rect rect) => rect.DistanceTo(this);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float DistanceSquaredTo(in Rect rect) => rect.DistanceSquaredTo(this);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float DistanceTo(in RotRect rr) => rr.DistanceTo(this);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float DistanceSquaredTo(in RotRect rr) => rr.DistanceSquaredTo(this);

    /// <summary>
    /// Sum of the absolute axis differences: from (0, 0) to (3, -4) this is 3 + 4 = 7.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float ManhattanDistanceTo(in Vector2 v) => Mathx.Abs(X - v.X) + Mathx.Abs(Y - v.Y);

    /// <summary>
    /// Angle of the offset from this point to the target: from (1, 1) to (1, 3) it passes Atan2(2,
    /// 0).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly Direction DirectionTo(in Vector2 point) => (Direction)Mathx.Atan2(point.Y - Y, point.X - X);

    /// <summary>
    /// The comparison is strict, so a point exactly on the line x is neither left nor right of it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsLeftOf(float x) => X < x;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsRightOf(float x) => X > x;

    /// <summary>
    /// Smaller Y counts as above, the same downward-Y convention as Quadrant.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsAbove(float y) => Y < y;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly bool IsBelow(float y) => Y > y;

    /// <summary>
    /// The comparison is strict, so a tie goes to b: from (0, 0), a = (1, 0) and b = (0, 1) are
    /// equally far and b is returned.
    /// </summary>
    public readonly Vector2 FindClosest(in Vector2 a, in Vector2 b)
    {
      var adist = DistanceSquaredTo(in a);
      var bdist = DistanceSquaredTo(in b);
      return adist < bdist ? a : b;
    }
    public readonly Vector2 FindClosest(in Vector2 a, in Vector2 b, params Vector2[] points)
    {
      // A null array is rejected up front.
      if (points == null) throw new ArgumentNullException(nameof(points));
      // The two fixed arguments and the array are reduced separately and then compared. If the
      // array is empty, only a and b are compared.
      if (points.Length == 0) return FindClosest(a, b);
      // The inner FindClosest(points) binds to the IEnumerable overload, since no two-argument
      // form matches one array. In the outer call a tie between the pair's winner and the array's
      // winner goes to the array's winner.
      return FindClosest(FindClosest(a, b), FindClosest(points));
    }
    /// <summary>
    /// Squared distances keep the same order as true distances, so no square root is taken. The
    /// strict &lt; keeps the first of equally close points. An empty sequence never beats
    /// float.MaxValue, so the result is Zero.
    /// </summary>
    public readonly Vector2 FindClosest(System.Collections.Generic.IEnumerable<Vector2> points)
    {
      if (points == null) throw new ArgumentNullException(nameof(points));
      var closestDist = float.MaxValue;
      var result = Zero;
      foreach (var p in points)
      {
        var dist = DistanceSquaredTo(p);
        if (dist < closestDist)
        {
          closestDist = dist;
          result = p;
        }
      }
      return result;
    }
    /// <summary>
    /// The comparison is strict, so a tie goes to b.
    /// </summary>
    public readonly Vector2 FindFarthest(in Vector2 a, in Vector2 b)
    {
      var adist = DistanceSquaredTo(in a);
      var bdist = DistanceSquaredTo(in b);
      return adist > bdist ? a : b;
    }

    /// <summary>
    /// The cast is what selects the IEnumerable overload. With a bare Vector2[] argument, overload
    /// resolution would pick this params method again and recurse.
    /// </summary>
    public readonly Vector2 FindFarthest(params Vector2[] points)
    {
      if (points == null) throw new ArgumentNullException(nameof(points));
      return FindFarthest((System.Collections.Generic.IEnumerable<Vector2>)points);
    }
    /// <summary>
    /// Starting from float.MinValue, any non-NaN first element replaces the start value. The strict
    /// &gt; keeps the first of equally far points, and an empty sequence returns Zero.
    /// </summary>
    public readonly Vector2 FindFarthest(System.Collections.Generic.IEnumerable<Vector2> points)
    {
      if (points == null) throw new ArgumentNullException(nameof(points));
      var farthestDist = float.MinValue;
      var result = Zero;
      foreach (var p in points)
      {
        var dist = DistanceSquaredTo(p);
        if (dist > farthestDist)
        {
          farthestDist = dist;
          result = p;
        }
      }
      return result;
    }

    /// <summary>
    /// Signed length of this vector's shadow on v, dot / |v|: (3, 4) onto (2, 0) gives 6 / 2 = 3,
    /// and onto (-2, 0) gives -3. A zero-length v makes the float division produce infinity or NaN
    /// rather than throw.
    /// </summary>
    public readonly float ScalarProjectOnto(in Vector2 v)
    {
      var dot = Dot(in v);
      var mag = v.Length;
      return dot / mag;
    }

    /// <summary>
    /// Divides Extensions.Squared of the dot product by v.LengthSquared, so no square root is
    /// taken.
    /// </summary>
    public readonly float ScalarProjectOntoSquared(in Vector2 v)
    {
      var c2 = Extensions.Squared(Dot(in v));
      var m2 = v.LengthSquared;
      return c2 / m2;
    }
    
    /// <summary>
    /// Computes v - 2(v·n)n, which mirrors the vector only when normal has unit length. (1, -1)
    /// with normal (0, 1) gives dot -1 and result (1, 1); with normal (0, 2) it gives dot -2 and
    /// (1, 7).
    /// </summary>
    public readonly Vector2 Reflect(in Vector2 normal)
    {
      var dot = Dot(in normal);
      return new Vector2(X - 2 * dot * normal.X, Y - 2 * dot * normal.Y);
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float Dot(in Vector2 v) => X * v.X + Y * v.Y;

    /// <summary>
    /// Z part of the 3D cross product. Its sign tells which way v turns from this vector: (1, 0)
    /// with (0, 1) gives 1, the swapped order gives -1, and parallel vectors give 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly float Cross(in Vector2 v) => X * v.Y - v.X * Y;

    /// <summary>
    /// The doubled braces are escapes, so the output looks like {X=1, Y=2}; the overloads below
    /// pass the format and provider to each component.
    /// </summary>
    public readonly override string ToString() => $"{{X={X}, Y={Y}}}";
    public readonly string ToString(string format) => $"{{X={X.ToString(format)}, Y={Y.ToString(format)}}}";
    public readonly string ToString(IFormatProvider provider) => $"{{X={X.ToString(provider)}, Y={Y.ToString(provider)}}}";
    public readonly string ToString(string format, IFormatProvider provider) => $"{{X={X.ToString(format, provider)}, Y={Y.ToString(format, provider)}}}";

    /// <summary>
    /// A list node gets the components at positional paths "0" and "1". Any other node is written
    /// reflectively. ReadContentFrom accepts both the list form and a group keyed "X" and "Y".
    /// </summary>
    readonly void IBaseSerializable<ObjectTextSerializer, IOTNode>.WriteTo(ObjectTextSerializer s,
      IOTNode node, ProgressTracker? progressTracker, MemberInfo? member)
    {
      if (node is OTListNode)
      {
        s.WriteToPath(node, "0", X, WriteFlags.None, null, member);
        s.WriteToPath(node, "1", Y, WriteFlags.None, null, member);
      }
      else s.ReflectiveWrite(node, this, null, member);
    }
    /// <summary>
    /// Writes X then Y as two 4-byte floats; the binary ReadContentFrom must read them back in this
    /// same order.
    /// </summary>
    readonly void IBaseSerializable<BinarySerializer, BinaryWriter>.WriteTo(BinarySerializer s,
      BinaryWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
    {
      writer.Write(X);
      writer.Write(Y);
    }
    /// <summary>
    /// The using disposes the data writer before the method returns; the component order must match
    /// the ObjectBits reader.
    /// </summary>
    readonly void IBaseSerializable<ObjectBitsSerializer, OBNode>.WriteTo(ObjectBitsSerializer s, OBNode node, ProgressTracker? progressTracker, MemberInfo? member)
    {
      using var writer = node.GetDataWriter();
      writer.Write(X);
      writer.Write(Y);
    }

    /// <summary>
    /// A group node is read by the keys "X" and "Y", a list node by index 0 and 1. Any other node
    /// throws a DeserializeException naming the node's path. These readers are not readonly because
    /// they assign X and Y on the struct in place.
    /// </summary>
    void IBaseContentDeserializable<ObjectTextSerializer, IOTNode>.ReadContentFrom(ObjectTextSerializer s, IOTNode source,
      ProgressTracker? progressTracker, MemberInfo? member)
    {
      if (source is OTGroupNode group)
      {
        X = s.Read<float>(group["X"], ReadFlags.None, null, member);
        Y = s.Read<float>(group["Y"], ReadFlags.None, null, member);
      }
      else if (source is OTListNode list)
      {
        X = s.Read<float>(list[0], ReadFlags.None, null, member);
        Y = s.Read<float>(list[1], ReadFlags.None, null, member);
      }
      else throw new DeserializeException($"Unable to deserialize a {nameof(Vector2)} from ObjectText node at path \"{source.PathWithFile}\".");
    }
    /// <summary>
    /// Reads exactly two floats, X first; reversing the order would silently swap the components.
    /// </summary>
    void IBaseContentDeserializable<BinarySerializer, BinaryReader>.ReadContentFrom(BinarySerializer s, BinaryReader source,
      ProgressTracker? progressTracker, MemberInfo? member)
    {
      X = source.ReadSingle();
      Y = source.ReadSingle();
    }
    /// <summary>
    /// Mirrors the ObjectBits WriteTo: disposes the reader and reads X, then Y.
    /// </summary>
    void IBaseContentDeserializable<ObjectBitsSerializer, OBNode>.ReadContentFrom(ObjectBitsSerializer s, OBNode source, ProgressTracker? progressTracker,
      MemberInfo? member)
    {
      using var reader = source.GetDataReader();
      X = reader.ReadSingle();
      Y = reader.ReadSingle();
    }

    /// <summary>
    /// Chosen per component, so the result can differ from both inputs: Min((1, 5), (3, 2)) is (1,
    /// 2) and Max is (3, 5).
    /// </summary>
    public static Vector2 Min(in Vector2 a, in Vector2 b) => new(Mathx.Min(a.X, b.X), Mathx.Min(a.Y, b.Y));
    public static Vector2 Max(in Vector2 a, in Vector2 b) => new(Mathx.Max(a.X, b.X), Mathx.Max(a.Y, b.Y));

    /// <summary>
    /// Unit vector at the given angle (cos, sin): 0 gives (1, 0) and π/2 gives about (0, 1).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 FromAngle(float radians)
    {
      Mathx.SinCos(radians, out var sin, out var cos);
      return new Vector2(cos, sin);
    }
    /// <summary>
    /// The cast selects the IEnumerable overload instead of calling this params method again.
    /// </summary>
    public static Vector2 AverageOf(params Vector2[] points)
    {
      if (points == null) throw new ArgumentNullException(nameof(points));
      return AverageOf((System.Collections.Generic.IEnumerable<Vector2>)points);
    }

    /// <summary>
    /// Each axis is eased on its own with the same t, through the matching Mathx easing function.
    /// </summary>
    public static Vector2 EaseIn(in Vector2 from, in Vector2 to, float t) => new(Mathx.EaseIn(from.X, to.X, t), Mathx.EaseIn(from.Y, to.Y, t));
    public static Vector2 EaseOut(in Vector2 from, in Vector2 to, float t) => new(Mathx.EaseOut(from.X, to.X, t), Mathx.EaseOut(from.Y, to.Y, t));
    public static Vector2 EaseInOut(in Vector2 from, in Vector2 to, float t) => new(Mathx.EaseInOut(from.X, to.X, t), Mathx.EaseInOut(from.Y, to.Y, t));

    #region Operators and Conversions

    /// <summary>
    /// Plain float ==, so a NaN component makes a vector unequal to itself, unlike Equals, while 0
    /// and -0 compare equal.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator ==(in Vector2 v1, in Vector2 v2) => v1.X == v2.X && v1.Y == v2.Y;

    /// <summary>
    /// The exact negation of ==, including for NaN components.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator !=(in Vector2 v1, in Vector2 v2) => v1.X != v2.X || v1.Y != v2.Y;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 operator +(in Vector2 v1, in Vector2 v2) => new(v1.X + v2.X, v1.Y + v2.Y);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 operator -(in Vector2 v1, in Vector2 v2) => new(v1.X - v2.X, v1.Y - v2.Y);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 operator -(in Vector2 v) => new(-v.X, -v.Y);

    /// <summary>
    /// Multiplies component by component, not a dot product: (2, 3) * (4, 5) is (8, 15).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 operator *(in Vector2 v1, in Vector2 v2) => new(v1.X * v2.X, v1.Y * v2.Y);

    /// <summary>
    /// Divides component by component; a zero denominator component gives infinity or NaN under
    /// float rules rather than an exception.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 operator /(in Vector2 numerator, in Vector2 denominator) => new(numerator.X / denominator.X, numerator.Y / denominator.Y);

    /// <summary>
    /// Float remainder takes the sign of the numerator: (-5, 5) % (3, 3) is (-2, 2).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 operator %(in Vector2 numerator, in Vector2 denominator) => new(numerator.X % denominator.X, numerator.Y % denominator.Y);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 operator *(in Vector2 v, float factor) => new(v.X * factor, v.Y * factor);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 operator *(float factor, in Vector2 v) => new(factor * v.X, factor * v.Y);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 operator /(in Vector2 numerator, float denominator) => new(numerator.X / denominator, numerator.Y / denominator);

    /// <summary>
    /// Divides the scalar by each component: 1 / (2, 4) is (0.5, 0.25).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 operator /(float numerator, in Vector2 denominator) => new(numerator / denominator.X, numerator / denominator.Y);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 operator %(in Vector2 numerator, float denominator) => new(numerator.X % denominator, numerator.Y % denominator);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 operator %(float numerator, in Vector2 denominator) => new(numerator % denominator.X, numerator % denominator.Y);

    /// <summary>
    /// Widening conversions from the System.Drawing types lose no information, so they are
    /// implicit.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator Vector2(in PointF p) => new(p.X, p.Y);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator Vector2(in Point p) => new(p.X, p.Y);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator Vector2(in SizeF s) => new(s.Width, s.Height);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator Vector2(in Size s) => new(s.Width, s.Height);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator PointF(in Vector2 v) => new(v.X, v.Y);

    /// <summary>
    /// The (int) casts truncate toward zero, so (1.9, -1.9) becomes (1, -1); this loses data, so
    /// the conversion is explicit.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static explicit operator Point(in Vector2 v) => new((int)v.X, (int)v.Y);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator SizeF(in Vector2 v) => new(v.X, v.Y);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static explicit operator Size(in Vector2 v) => new((int)v.X, (int)v.Y);

    /// <summary>
    /// Widening fills Z and W with 0; the reverse conversion below drops them, which is why it is
    /// explicit.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator System.Numerics.Vector4(in Vector2 v) => new(v.X, v.Y, 0, 0);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static explicit operator Vector2(in System.Numerics.Vector4 v) => new(v.X, v.Y);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator System.Numerics.Vector3(in Vector2 v) => new(v.X, v.Y, 0);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static explicit operator Vector2(in System.Numerics.Vector3 v) => new(v.X, v.Y);

    /// <summary>
    /// Converts implicitly in both directions with System.Numerics.Vector2, since both hold the
    /// same two floats.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator System.Numerics.Vector2(in Vector2 v) => new(v.X, v.Y);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator Vector2(in System.Numerics.Vector2 v) => new(v.X, v.Y);

    /// <summary>
    /// Allows tuple syntax, such as Vector2 v = (1f, 2f), and back.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator ValueTuple<float, float>(in Vector2 v) => new(v.X, v.Y);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator Vector2(in ValueTuple<float, float> tuple) => new(tuple.Item1, tuple.Item2);
    #endregion
  }

  public partial struct Vector2 : IEditable
  {
    /// <summary>
    /// The editor draws this type on one inline row instead of an expanded form.
    /// </summary>
    readonly EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef, MemberInfo? member, string curPath, EditorFlags flags) => EditorFormFactor.Inline;

    /// <summary>
    /// Draws two half-width columns, each with a 24-wide label docked left and a float field bound
    /// by ref to X or Y. Edits therefore change this instance, and the edited value is returned
    /// boxed to the caller. The outer region also applies the read-only state derived from flags.
    /// </summary>
    object? IEditable.OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo? member, string curPath, EditorFlags flags)
    {
      using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.WidgetPadding(0, 0),
               EditorHelpers.ReadOnly(flags)))
      {
        using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom, QuickWidgetModifiers.DisableAutoWidth, QuickWidgetModifiers.PercentileWidth(50),
                 QuickWidgetModifiers.WidgetPadding(0, 0)))
        {
          gui.Label("X:", QuickWidgetModifiers.Dock(DockMode.Left), QuickWidgetModifiers.Width(24));
          gui.SingleEditField(ref X);
        }
        using (gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom, QuickWidgetModifiers.DisableAutoWidth, QuickWidgetModifiers.PercentileWidth(50),
                 QuickWidgetModifiers.WidgetPadding(0, 0)))
        {
          gui.Label("Y:", QuickWidgetModifiers.Dock(DockMode.Left), QuickWidgetModifiers.Width(24));
          gui.SingleEditField(ref Y);
        }
      }
      return this;
    }
  }

  public partial struct Vector2
  {
    /// <summary>
    /// Swizzles copy the components in the order of their letters; only XY and YX, which name each
    /// component once, have setters.
    /// </summary>
    public readonly Vector2 XX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X); }

    public Vector2 XY
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => new(X, Y);
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set
      {
        X = value.X;
        Y = value.Y;
      }
    }
    public Vector2 YX
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      readonly get => new(Y, X);
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set
      {
        Y = value.X;
        X = value.Y;
      }
    }
    
    public readonly Vector2 YY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y); }


    /// <summary>
    /// Each letter picks X or Y for the corresponding component, so XXY on (1, 2) gives (1, 1, 2).
    /// </summary>
    public readonly Vector3 XXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, X); }
    public readonly Vector3 XXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Y); }
    public readonly Vector3 XYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, X); }
    public readonly Vector3 XYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Y); }
    public readonly Vector3 YXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, X); }
    public readonly Vector3 YXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Y); }
    public readonly Vector3 YYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, X); }
    public readonly Vector3 YYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Y); }

    /// <summary>
    /// The same letter mapping extended to four components: YXYX on (1, 2) gives (2, 1, 2, 1).
    /// </summary>
    public readonly Vector4 XXXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, X, X); }
    public readonly Vector4 XXXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, X, Y); }
    public readonly Vector4 XXYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Y, X); }
    public readonly Vector4 XXYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, X, Y, Y); }
    public readonly Vector4 XYXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, X, X); }
    public readonly Vector4 XYXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, X, Y); }
    public readonly Vector4 XYYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Y, X); }
    public readonly Vector4 XYYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(X, Y, Y, Y); }
    public readonly Vector4 YXXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, X, X); }
    public readonly Vector4 YXXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, X, Y); }
    public readonly Vector4 YXYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Y, X); }
    public readonly Vector4 YXYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, X, Y, Y); }
    public readonly Vector4 YYXX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, X, X); }
    public readonly Vector4 YYXY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, X, Y); }
    public readonly Vector4 YYYX { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Y, X); }
    public readonly Vector4 YYYY { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => new(Y, Y, Y, Y); }
  }
}
