using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Halfling.Serialization;

namespace Halfling.Geometry
{
    /// <summary>
    /// An axis-aligned rectangle of whole cells (or pixels): X and Y are the top-left cell, and
    /// Right and Bottom are exclusive, so the rectangle holds Width × Height cells. Enumerating it
    /// yields its cells row by row.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    public partial struct IntRect : IEquatable<IntRect>, IComparable<IntRect>, IComparable, IFormattable, IEnumerable<IntVector2>
    {
        public static readonly IntRect Zero = new IntRect(0, 0, 0, 0);

        [Serialize]
        public int X;
        [Serialize]
        public int Y;
        [Serialize]
        public int Width;
        [Serialize]
        public int Height;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IntRect(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public IntRect(in IntVector2 location, in IntVector2 size)
        {
            X = location.X;
            Y = location.Y;
            Width = size.X;
            Height = size.Y;
        }

        public IntRect(in IntVector2 location, int width, int height)
        {
            X = location.X;
            Y = location.Y;
            Width = width;
            Height = height;
        }

        #region Edges, corners and sizes

        /// <summary>
        /// Setting an edge moves only that edge.
        /// </summary>
        public int Left
        {
            readonly get => X;
            set
            {
                Width += X - value;
                X = value;
            }
        }

        public int Top
        {
            readonly get => Y;
            set
            {
                Height += Y - value;
                Y = value;
            }
        }

        /// <summary>
        /// The first column past the rectangle.
        /// </summary>
        public int Right
        {
            readonly get => X + Width;
            set => Width = value - X;
        }

        /// <summary>
        /// The first row past the rectangle.
        /// </summary>
        public int Bottom
        {
            readonly get => Y + Height;
            set => Height = value - Y;
        }

        public IntVector2 Location
        {
            readonly get => new IntVector2(X, Y);
            set
            {
                X = value.X;
                Y = value.Y;
            }
        }

        public IntVector2 Size
        {
            readonly get => new IntVector2(Width, Height);
            set
            {
                Width = value.X;
                Height = value.Y;
            }
        }

        public readonly int Area => Width * Height;

        public readonly IntVector2 TopLeft => new IntVector2(Left, Top);
        public readonly IntVector2 TopRight => new IntVector2(Right, Top);
        public readonly IntVector2 BottomLeft => new IntVector2(Left, Bottom);
        public readonly IntVector2 BottomRight => new IntVector2(Right, Bottom);

        /// <summary>
        /// The exact middle, which lies between cells when a side is even.
        /// </summary>
        public readonly Vector2 Center => new Vector2(X + Width / 2f, Y + Height / 2f);

        /// <summary>
        /// The middle rounded down to a whole cell.
        /// </summary>
        public readonly IntVector2 IntCenter => new IntVector2(X + Width / 2, Y + Height / 2);

        /// <summary>
        /// The columns Left..Right (Right exclusive), as a range.
        /// </summary>
        public readonly Range<int> XRange => new Range<int>(Left, Right);
        public readonly Range<int> YRange => new Range<int>(Top, Bottom);

        public readonly Rect Rect => ToRect();
        public readonly Rect ToRect() => new Rect(X, Y, Width, Height);

        public readonly IntRect Inflate(int dx, int dy) => new IntRect(X - dx, Y - dy, Width + dx * 2, Height + dy * 2);
        public readonly IntRect Inflate(int d) => Inflate(d, d);

        public readonly IntRect Translate(in IntVector2 offset) => new IntRect(X + offset.X, Y + offset.Y, Width, Height);
        public readonly IntRect Translate(int dx, int dy) => new IntRect(X + dx, Y + dy, Width, Height);

        /// <summary>
        /// The smallest rectangle holding both.
        /// </summary>
        public readonly IntRect Union(in IntRect other) => BoundRects(in this, in other);

        /// <summary>
        /// The cell of the rectangle nearest to `point`.
        /// </summary>
        public readonly IntVector2 ClampPoint(in IntVector2 point)
            => new IntVector2(Mathx.Clamp(point.X, Left, Right - 1), Mathx.Clamp(point.Y, Top, Bottom - 1));

        /// <summary>
        /// Steps between the nearest cells of the rectangles along X plus along Y; 0 when they overlap.
        /// </summary>
        public readonly int ManhattanDistanceTo(in IntRect other)
        {
            var dx = Math.Max(0, Math.Max(other.Left - (Right - 1), Left - (other.Right - 1)));
            var dy = Math.Max(0, Math.Max(other.Top - (Bottom - 1), Top - (other.Bottom - 1)));
            return dx + dy;
        }

        public readonly int ManhattanDistanceTo(in IntVector2 cell)
        {
            var c = ClampPoint(in cell);
            return Math.Abs(c.X - cell.X) + Math.Abs(c.Y - cell.Y);
        }

        /// <summary>
        /// The rectangle turned by quarter turns about a grid point. The corners are turned, so the
        /// same cells are covered, turned.
        /// </summary>
        public readonly IntRect Rotate90Around(in IntVector2 point, int rotations)
            => BoundPoints(TopLeft.Rotate90Around(in point, rotations), BottomRight.Rotate90Around(in point, rotations));

        public static IntRect FromEdges(int left, int top, int right, int bottom) => new IntRect(left, top, right - left, bottom - top);

        public static IntRect CenteredOn(in IntVector2 center, in IntVector2 size)
            => new IntRect(center.X - size.X / 2, center.Y - size.Y / 2, size.X, size.Y);

        /// <summary>
        /// The rectangle spanned by two points; the larger coordinates are its exclusive edges.
        /// </summary>
        public static IntRect BoundPoints(in IntVector2 a, in IntVector2 b)
            => FromEdges(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

        public static IntRect BoundPoints(IEnumerable<IntVector2> points)
        {
            int l = int.MaxValue, t = int.MaxValue, r = int.MinValue, b = int.MinValue;
            foreach (var p in points)
            {
                l = Math.Min(l, p.X);
                t = Math.Min(t, p.Y);
                r = Math.Max(r, p.X);
                b = Math.Max(b, p.Y);
            }
            return l > r ? Zero : FromEdges(l, t, r, b);
        }

        public static IntRect BoundRects(in IntRect a, in IntRect b)
            => FromEdges(Math.Min(a.Left, b.Left), Math.Min(a.Top, b.Top), Math.Max(a.Right, b.Right), Math.Max(a.Bottom, b.Bottom));

        public static IntRect BoundRects(IEnumerable<IntRect> rects)
        {
            IntRect? result = null;
            foreach (var r in rects)
                result = result.HasValue ? BoundRects(result.Value, r) : r;
            return result ?? Zero;
        }

        #endregion

        #region Cells

        /// <summary>
        /// Every cell, row by row from the top.
        /// </summary>
        public readonly IEnumerable<IntVector2> GetCells()
        {
            for (int y = Top; y < Bottom; y++)
                for (int x = Left; x < Right; x++)
                    yield return new IntVector2(x, y);
        }

        /// <summary>
        /// The cells along the rim, each once, row by row.
        /// </summary>
        public readonly IEnumerable<IntVector2> GetBorderCells()
        {
            for (int y = Top; y < Bottom; y++)
                for (int x = Left; x < Right; x++)
                    if (y == Top || y == Bottom - 1 || x == Left || x == Right - 1)
                        yield return new IntVector2(x, y);
        }

        public readonly void ForEach(Action<IntVector2> action)
        {
            for (int y = Top; y < Bottom; y++)
                for (int x = Left; x < Right; x++)
                    action(new IntVector2(x, y));
        }

        public readonly IEnumerator<IntVector2> GetEnumerator() => GetCells().GetEnumerator();
        readonly IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        #endregion

        #region Tests

        public readonly bool Contains(in IntVector2 cell) => cell.X >= Left && cell.X < Right && cell.Y >= Top && cell.Y < Bottom;
        public readonly bool Contains(int x, int y) => Contains(new IntVector2(x, y));

        /// <summary>
        /// A point is inside from the left and top edge up to, not including, the right and bottom edge.
        /// </summary>
        public readonly bool Contains(in Vector2 point) => point.X >= Left && point.X < Right && point.Y >= Top && point.Y < Bottom;

        public readonly bool Contains(in IntRect rect) => rect.Left >= Left && rect.Right <= Right && rect.Top >= Top && rect.Bottom <= Bottom;

        /// <summary>
        /// True when the rectangles share at least one cell; rectangles that only touch do not.
        /// </summary>
        public readonly bool IntersectsWith(in IntRect rect) => rect.Left < Right && Left < rect.Right && rect.Top < Bottom && Top < rect.Bottom;

        /// <summary>
        /// The cells both share, or null.
        /// </summary>
        public readonly IntRect? FindIntersection(in IntRect rect)
        {
            if (!IntersectsWith(in rect)) return null;
            return FromEdges(Math.Max(Left, rect.Left), Math.Max(Top, rect.Top), Math.Min(Right, rect.Right), Math.Min(Bottom, rect.Bottom));
        }

        #endregion

        #region Operators, equality, text

        public static IntRect operator +(in IntRect r, in IntVector2 offset) => r.Translate(in offset);
        public static IntRect operator -(in IntRect r, in IntVector2 offset) => r.Translate(-offset);
        public static IntRect operator *(in IntRect r, int factor) => new IntRect(r.X * factor, r.Y * factor, r.Width * factor, r.Height * factor);

        public static explicit operator IntRect(in Rect r) => new IntRect((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);
        public static implicit operator System.Drawing.Rectangle(in IntRect r) => new System.Drawing.Rectangle(r.X, r.Y, r.Width, r.Height);
        public static implicit operator IntRect(in System.Drawing.Rectangle r) => new IntRect(r.X, r.Y, r.Width, r.Height);

        public readonly bool Equals(in IntRect other) => X == other.X && Y == other.Y && Width == other.Width && Height == other.Height;
        readonly bool IEquatable<IntRect>.Equals(IntRect other) => Equals(in other);
        public override readonly bool Equals(object? obj) => obj is IntRect r && Equals(in r);
        public override readonly int GetHashCode() => HashCode.Combine(X, Y, Width, Height);

        public readonly int CompareTo(in IntRect other)
        {
            var res = Location.CompareTo(other.Location);
            return res != 0 ? res : Size.CompareTo(other.Size);
        }
        readonly int IComparable<IntRect>.CompareTo(IntRect other) => CompareTo(in other);
        readonly int IComparable.CompareTo(object? obj) => CompareTo((IntRect)obj!);

        public static bool operator ==(in IntRect a, in IntRect b) => a.Equals(in b);
        public static bool operator !=(in IntRect a, in IntRect b) => !a.Equals(in b);

        public override readonly string ToString() => $"{{X={X}, Y={Y}, Width={Width}, Height={Height}}}";
        public readonly string ToString(string? format, IFormatProvider? provider)
            => $"{{X={X.ToString(format, provider)}, Y={Y.ToString(format, provider)}, Width={Width.ToString(format, provider)}, Height={Height.ToString(format, provider)}}}";

        #endregion
    }
}
