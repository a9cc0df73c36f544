using Halfling.Gui.Quick;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Halfling.Geometry
{
    /// <summary>
    /// An arc between two directions.
    /// </summary>
    /// <remarks>
    /// This type may not be suitable for use in game logic code since arcs may not have a unique representation.
    /// </remarks>
    [ReflectiveSerialization(Explicit = true)]
    public partial struct Arc : IComparable, IFormattable, IBinarySerializable, IBaseSerializable<BinarySerializer, BinaryWriter>,
                                                                           IBinaryContentDeserializable, IBaseContentDeserializable<BinarySerializer, BinaryReader>
    {
        #region Constants & Properties

        /// <summary>
        /// Contains an arc representing no directions.
        /// </summary>
        public static readonly Arc Zero = new Arc(Direction.Zero, Angle.Zero);

        /// <summary>
        /// Contains an arc that represents all directions.
        /// </summary>
        public static readonly Arc ThreeSixty = new Arc(Direction.Zero, Angle.ThreeSixty);

        #endregion

        /// <summary>
        /// Gets the direction of arc's far edge.
        /// </summary>
        public readonly Direction FarEdge
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return NearEdge + (float)Width; }
        }

        /// <summary>
        /// Gets the direction of arc's center.
        /// </summary>
        public readonly Direction Center
        {
            // For example, near 0 with width π/2 gives π/4. The center follows the sign of Width.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return NearEdge + (float)Width / 2; }
        }

        /// <summary>
        /// Construct an arc with the specified near edge direction and winding width.
        /// </summary>
        /// <param name="nearEdge">The direction of the arc's near edge. Angles are measured from the positive X axis.</param>
        /// <param name="width">The winding width of the arc. Positive values are wound counterclowise and negative values are wound clockwise.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Arc(Direction nearEdge, Angle width)
        {
            // There is no normalization: Width may be negative or exceed a full turn, so one set
            // of directions can have several representations.
            NearEdge = nearEdge;
            Width = width;
        }

        #region IEquatable Members

        /// <summary>
        /// Tests this arc for equality with the specified arc.
        /// </summary>
        public override readonly bool Equals(object obj)
        {
            return obj is Arc a && Equals(in a);
        }

        /// <summary>
        /// Tests this arc for equality with the specified arc.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly bool Equals(in Arc a)
        {
            // This compares stored fields, so an arc and its Regularize result differ even though
            // they cover the same directions. The width part uses Angle.Equals, where NaN equals
            // NaN, unlike the == operator below.
            return NearEdge.Equals(a.NearEdge) && Width.Equals(a.Width);
        }
        bool IEquatable<Arc>.Equals(Arc other)
        {
            return Equals(in other);
        }

        #endregion

        #region IComparable Members

        readonly int IComparable.CompareTo(object obj)
        {
            return CompareTo(((Arc)obj));
        }
        /// <summary>
        /// Compares this arc to the specified arc.
        /// </summary>
        /// <returns>A negative value if this arc is less than the specified arc, zero if they are equal, and a positive value if this arc is greater.</returns>
        public readonly int CompareTo(in Arc a)
        {
            // Orders by the raw near edge first, then by width. A NaN in either makes that step
            // fall through to the next.
            if ((float)NearEdge > (float)a.NearEdge) { return 1; }
            if ((float)NearEdge < (float)a.NearEdge) { return -1; }
            if (Width > a.Width) { return 1; }
            if (Width < a.Width) { return -1; }
            return 0;
        }
        int IComparable<Arc>.CompareTo(Arc other)
        {
            return CompareTo(in other);
        }

        #endregion

        #region Other Members

        /// <summary>
        /// Gets the unique hash code of this arc.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override readonly int GetHashCode()
        {
            // The 17/23 multiply-add mix runs unchecked by default, so overflow wraps instead of
            // throwing.
            int hash = 17;
            hash = (hash * 23) + NearEdge.GetHashCode();
            hash = (hash * 23) + Width.GetHashCode();
            return hash;
        }

        /// <summary>
        /// Rotates this arc by the specified angle.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly Arc Rotate(float radians)
        {
            // The struct is copied, so this arc stays unchanged; only the copy's near edge moves,
            // and its width is kept.
            var arc = this;
            arc.NearEdge += radians;
            return arc;
        }

        /// <summary>
        /// Determines if this arc contains the specified direction.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly bool Contains(Direction d)
        {
            // Width is compared in raw radians, and a full turn or more contains every direction
            // without the angular test.
            if (Width >= Angle.ThreeSixty)
            {
                return true;
            }
            else
            {
                // The test is strict, so a direction exactly Width counterclockwise of the near
                // edge counts as outside. Width is used as stored.
                return NearEdge.PositiveAngleTo(d) < Width;
            }
        }

        /// <summary>
        /// Determines if this arc contains the specified arc.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly bool Contains(in Arc a)
        {
            if (Width >= Angle.ThreeSixty)
            {
                return true;
            }
            else
            {
                float ad = NearEdge.PositiveAngleTo(a.NearEdge);
                // a fits if its start lies inside this arc and its width fits in what remains. For
                // example, this at 0° width 90° and a at 30° width 60° give 30° + 60° ≤ 90°, so a
                // is contained. Sharing the far edge is allowed.
                return ad + (float)a.Width <= Width;
            }
        }

        /// <summary>
        /// Returns the nearest direction to the given direction which is contained within the arc.
        /// </summary>
        public readonly Direction ClampDirection(Direction d)
        {
            if (Contains(d))
            {
                return d;
            }
            else
            {
                float ccw = NearEdge.AngularDistanceTo(d);
                float cw = FarEdge.AngularDistanceTo(d);
                // A direction outside the arc snaps to the edge with the smaller angular distance,
                // and a tie goes to FarEdge.
                if (ccw < cw)
                {
                    return NearEdge;
                }
                else
                {
                    return FarEdge;
                }
            }
        }

        /// <summary>
        /// Tests if this arc intersects at least partially with another arc.
        /// </summary>
        public readonly bool IntersectsWith(in Arc a)
        {
            // Two arcs overlap when one contains the other's near edge. Because Contains excludes
            // the far edge, arcs that only touch end to start do not intersect.
            return Contains(a.NearEdge) || a.Contains(NearEdge);
        }

        /// <summary>
        /// Finds the arc representing the intersection between this arc and another.
        /// </summary>
        public readonly Arc? FindIntersection(in Arc a)
        {
            // A full-turn arc covers everything, so the overlap is the other arc returned
            // unchanged.
            if (Width >= Angle.ThreeSixty)
            {
                return a;
            }
            else if (a.Width >= Angle.ThreeSixty)
            {
                return this;
            }
            else if (Contains(a.NearEdge))
            {
                // a starts inside this arc, so the overlap starts at a.NearEdge and ends at
                // whichever far edge comes first. For example, this at 0° width 90° and a at 60°
                // width 60° give min(60°, 30°), so 60° width 30°. Only this piece is returned; the
                // three-argument overload can also report a second one.
                return new Arc(a.NearEdge, Mathx.Min((float)a.Width, (float)a.NearEdge.PositiveAngleTo(FarEdge)));
            }
            else if (a.Contains(NearEdge))
            {
                return new Arc(NearEdge, Mathx.Min((float)Width, (float)NearEdge.PositiveAngleTo(a.FarEdge)));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Finds the arc representing the intersection between this arc and another.
        /// </summary>
        /// <returns>True if an intersection was found, false otherwise.</returns>
        public readonly bool FindIntersection(in Arc a, out Arc? intersection1, out Arc? intersection2)
        {
            if (Width >= Angle.ThreeSixty)
            {
                intersection1 = a;
                intersection2 = null;
                return true;
            }
            else if (a.Width >= Angle.ThreeSixty)
            {
                intersection1 = this;
                intersection2 = null;
                return true;
            }
            else if (Contains(a.NearEdge))
            {
                intersection1 = new Arc(a.NearEdge, Mathx.Min((float)a.Width, (float)a.NearEdge.PositiveAngleTo(FarEdge)));
                // When the arcs overlap at both ends there are two pieces. For example, this at 0°
                // width 270° and a at 180° width 270° give 180° width 90° and 0° width 90°. Equal
                // near edges are excluded because both formulas would then produce the same piece.
                if (NearEdge != a.NearEdge && a.Contains(NearEdge))
                {
                    intersection2 = new Arc(NearEdge, Mathx.Min((float)Width, (float)NearEdge.PositiveAngleTo(a.FarEdge)));
                }
                else
                {
                    intersection2 = null;
                }
                return true;
            }
            else if (a.Contains(NearEdge))
            {
                // a's near edge is outside this arc, so only this arc's near edge can begin an
                // overlap, giving a single piece.
                intersection1 = new Arc(NearEdge, Mathx.Min((float)Width, (float)NearEdge.PositiveAngleTo(a.FarEdge)));
                intersection2 = null;
                return true;
            }
            else
            {
                intersection1 = null;
                intersection2 = null;
                return false;
            }
        }

        /// <summary>
        /// Returns an arc equivalent to this arc, with its winding width converted to a positive value.
        /// </summary>
        public readonly Arc Regularize()
        {
            if (Width < 0)
            {
                // A negative arc runs clockwise from NearEdge to FarEdge, so starting at FarEdge
                // with the negated width covers the same directions. For example, near 90° with
                // width -30° becomes near 60° with width 30°.
                return new Arc(FarEdge, -Width);
            }
            return this;
        }

        #endregion

        #region Overridden string conversions

        /// <summary>
        /// Gets a string representation of this arc.
        /// </summary>
        public override readonly string ToString()
        {
            return $"{{NearEdge={NearEdge}, Width={Width}}}";
        }
        /// <summary>
        /// Gets a string representation of this arc.
        /// </summary>
        public readonly string ToString(string format)
        {
            return $"{{NearEdge={NearEdge.ToString(format)}, Width={Width.ToString(format)}}}";
        }
        /// <summary>
        /// Gets a string representation of this arc.
        /// </summary>
        public readonly string ToString(IFormatProvider provider)
        {
            return $"{{NearEdge={NearEdge.ToString(provider)}, Width={Width.ToString(provider)}}}";
        }
        /// <summary>
        /// Gets a string representation of this arc.
        /// </summary>
        public readonly string ToString(string format, IFormatProvider provider)
        {
            return $"{{NearEdge={NearEdge.ToString(format, provider)}, Width={Width.ToString(format, provider)}}}";
        }

        #endregion

        #region Serialization

        readonly void IBaseSerializable<ObjectTextSerializer, IOTNode>.WriteTo(ObjectTextSerializer s, IOTNode node, ProgressTracker progressTracker, MemberInfo member)
        {
            if (node is OTListNode)
            {
                // The list form is positional, with the near edge at index 0 and the width at
                // index 1, as the list reader expects.
                s.WriteToPath(node, "0", NearEdge, WriteFlags.None, null, member);
                s.WriteToPath(node, "1", Width, WriteFlags.None, null, member);
            }
            else
            {
                s.ReflectiveWrite(node, this, null, member);
            }
        }

        readonly void IBaseSerializable<BinarySerializer, BinaryWriter>.WriteTo(BinarySerializer s, BinaryWriter writer, ProgressTracker progressTracker, MemberInfo member)
        {
            // The binary layout is two floats, near edge then width, and the binary
            // ReadContentFrom reads them in the same order.
            writer.Write((float)NearEdge);
            writer.Write((float)Width);
        }

        readonly void IBaseSerializable<ObjectBitsSerializer, OBNode>.WriteTo(ObjectBitsSerializer s, OBNode node, ProgressTracker progressTracker, MemberInfo member)
        {
            using (var writer = node.GetDataWriter())
            {
                writer.Write((float)NearEdge);
                writer.Write((float)Width);
            }
        }

        void IBaseContentDeserializable<ObjectTextSerializer, IOTNode>.ReadContentFrom(ObjectTextSerializer s, IOTNode source, ProgressTracker progressTracker, MemberInfo member)
        {
            if (source is OTGroupNode group)
            {
                // The group form is keyed by the names NearEdge and Width.
                NearEdge = s.Read<Direction>(group["NearEdge"], ReadFlags.None, null, member);
                Width = s.Read<Angle>(group["Width"], ReadFlags.None, null, member);
            }
            else if (source is OTListNode list)
            {
                NearEdge = s.Read<Direction>(list[0], ReadFlags.None, null, member);
                Width = s.Read<Angle>(list[1], ReadFlags.None, null, member);
            }
            else
            {
                throw new DeserializeException($"Unable deserialize an Arc from the node at path \"{source.PathWithFile}\".");
            }
        }

        void IBaseContentDeserializable<BinarySerializer, BinaryReader>.ReadContentFrom(BinarySerializer s, BinaryReader source, ProgressTracker progressTracker, MemberInfo member)
        {
            NearEdge = new Direction(source.ReadSingle());
            Width = new Angle(source.ReadSingle());
        }

        void IBaseContentDeserializable<ObjectBitsSerializer, OBNode>.ReadContentFrom(ObjectBitsSerializer s, OBNode source, ProgressTracker progressTracker, MemberInfo member)
        {
            using (var reader = source.GetDataReader())
            {
                NearEdge = new Direction(reader.ReadSingle());
                Width = new Angle(reader.ReadSingle());
            }
        }

        #endregion

        #region Static

        #region Constructors

        /// <summary>
        /// Constructs an arc that is centered on the given direction and has a total width of the specified amount.
        /// </summary>
        /// <param name="centerDirection">The direction that will be at the center of the arc.</param>
        /// <param name="width">The total width of the arc.</param>
        public static Arc CenteredOn(Direction centerDirection, Angle width)
        {
            // For example, center 90° with width 60° gives near 60° and far 120°.
            var near = centerDirection - ((float)width / 2);
            return new Arc(near, width);
        }

        /// <summary>
        /// Constructs an arc between the given directions. The resulting arc will be wound counterclockwise from its
        /// near edge to its far edge.
        /// </summary>
        /// <param name="nearEdge">The direction for the near edge of the arc.</param>
        /// <param name="farEdge">The direction for the far edge of the arc.</param>
        public static Arc FromEdges(Direction nearEdge, Direction farEdge)
        {
            // Width is measured counterclockwise from nearEdge to farEdge.
            return new Arc(nearEdge, nearEdge.PositiveAngleTo(farEdge));
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Joins two arcs into one smallest containing arc using their start and end points as reference.
        /// </summary>
        public static Arc BoundArcs(in Arc arc1, in Arc arc2)
        {
            //Only two cases are correct for joining the arcs
            //Case 1: arc1 contains the start or end point of the other arc
            if (arc1.NearEdge.PositiveAngleTo(arc2.NearEdge) <= arc1.Width)
            {
                // Both cases compare a counterclockwise distance from a near edge with Width and
                // use ≤, unlike Contains, so shared end points count. If arc2's far edge is also
                // within arc1, arc1 is returned as is; otherwise the bound runs from arc1's near
                // edge to arc2's far edge.
                if (arc1.NearEdge.PositiveAngleTo(arc2.FarEdge) <= arc1.Width)
                    return arc1; //No changes required
                else
                    return Arc.FromEdges(arc1.NearEdge, arc2.FarEdge);
            }
            //Case 2: arc2 contains the start or end point of the other arc.  We also need to handle the special case of arcs sharing
            //either a start or end point.
            if (arc2.NearEdge.PositiveAngleTo(arc1.NearEdge) <= arc2.Width)
            {
                if (arc2.NearEdge.PositiveAngleTo(arc1.FarEdge) <= arc2.Width)
                    return arc2; //No changes required
                else
                    return Arc.FromEdges(arc2.NearEdge, arc1.FarEdge);
            }

            // Neither near edge lies inside the other arc, so each candidate covers both arcs plus
            // one of the two gaps between them. For example, arc1 0°–30° and arc2 90°–120° give
            // newArc1 at 0° width 120° and newArc2 at 90° width 300°. A tie picks newArc1.
            var newArc1 = Arc.FromEdges(arc1.NearEdge, arc2.FarEdge);
            var newArc2 = Arc.FromEdges(arc2.NearEdge, arc1.FarEdge);

            if (newArc1.Width <= newArc2.Width)
                return newArc1; //minLength(arc1.start, arc2.end) < minLength(arc2.start, arc1.end), so arc1.start - arc2.end describes the smallest containing arc.
            else
                return newArc2; //minLength(arc2.start, arc1.end)<minLength(arc1.start, arc2.end), so arc2.start - arc1.end describes the smallest containing arc.
        }

        #endregion

        #region Easing Functions

        /// <summary>
        /// Linearly interpolates between an initial value and a final value using a linear function.
        /// Result is clamped to [0,1].
        /// </summary>
        /// <param name="from">The starting value.</param>
        /// <param name="to">The ending value.</param>
        /// <param name="t">The interpolation parameter, clamped to [0,1].</param>
        public static Arc Lerp(in Arc from, in Arc to, float t)
        {
            return new Arc(Direction.Lerp(from.NearEdge, to.NearEdge, t), Angle.Lerp(from.Width, to.Width, t));
        }

        /// <summary>
        /// Linearly interpolates between an initial value and a final value using a cosine easing function.
        /// Result is clamped to [0,1].
        /// </summary>
        /// <param name="from">The starting value.</param>
        /// <param name="to">The ending value.</param>
        /// <param name="t">The interpolation parameter, clamped to [0,1].</param>
        public static Arc EaseIn(in Arc from, in Arc to, float t)
        {
            return new Arc(Direction.EaseIn(from.NearEdge, to.NearEdge, t), Angle.EaseIn(from.Width, to.Width, t));
        }

        /// <summary>
        /// Linearly interpolates between an initial value and a final value using a inverse cosine easing function.
        /// Result is clamped to [0,1].
        /// </summary>
        /// <param name="from">The starting value.</param>
        /// <param name="to">The ending value.</param>
        /// <param name="t">The interpolation parameter, clamped to [0,1].</param>
        public static Arc EaseOut(in Arc from, in Arc to, float t)
        {
            return new Arc(Direction.EaseOut(from.NearEdge, to.NearEdge, t), Angle.EaseOut(from.Width, to.Width, t));
        }

        /// <summary>
        /// Linearly interpolates between an initial value and a final value using a cosine easing function.
        /// Result is clamped to [0,1]. Initial values in the upper half of the range are assumed to be
        /// easing out of the value, and values in the lower have are assumed to be easing into the value.
        /// </summary>
        /// <param name="from">The starting value.</param>
        /// <param name="to">The ending value.</param>
        /// <param name="t">The interpolation parameter, clamped to [0,1].</param>
        public static Arc EaseInOut(in Arc from, in Arc to, float t)
        {
            return new Arc(Direction.EaseInOut(from.NearEdge, to.NearEdge, t), Angle.EaseInOut(from.Width, to.Width, t));
        }

        #endregion

        #region Operators

        /// <summary>
        /// Equality operator.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(in Arc a1, in Arc a2) { return a1.NearEdge == a2.NearEdge && a1.Width == a2.Width; }

        /// <summary>
        /// Inequality operator.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(in Arc a1, in Arc a2) { return a1.NearEdge != a2.NearEdge || a1.Width != a2.Width; }

        #endregion

        #endregion
    }
}
