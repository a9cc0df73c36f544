/*
 * Turns an IShape-typed call on a shape into a call on one of its typed overloads. Each public
 * method hands Dispatch a stateless operation object. Dispatch boxes the calling shape, matches
 * the argument against eight known shape types and checks that the caller implements IShapeMethods
 * for the matched type. It then runs the operation through that interface. A null argument throws
 * ArgumentNullException.
 */
using System;

namespace Halfling.Geometry
{
    /// <summary>
    /// Carries out the IShape forms of the shape methods: the other shape's runtime type picks the
    /// typed method of `shape`. A shape type that `shape` does not know throws NotSupportedException.
    /// </summary>
    public static class GeometryHelpers
    {
        /// <summary>
        /// Calls `op` with the typed interface of `shape` that matches the runtime type of s.
        /// </summary>
        static TResult Dispatch<T, TResult>(in T shape, IShape s, IShapeOp<TResult> op) where T : IShape
        {
            // Without this check, null would fall through every case to the NotSupportedException.
            if (s == null)
                throw new ArgumentNullException(nameof(s));
            // Boxing once lets each `is IShapeMethods<X>` test check a value-type shape's
            // interfaces; the box holds a copy.
            object boxed = shape;
            // Cases go by the runtime type of s, and the first match wins; when the shape lacks
            // the matching interface, the `when` fails and control leaves the switch for the
            // throw.
            switch (s)
            {
                case Vector2 v when boxed is IShapeMethods<Vector2> m: return op.Run(m, v);
                case Circle c when boxed is IShapeMethods<Circle> m: return op.Run(m, c);
                case Rect r when boxed is IShapeMethods<Rect> m: return op.Run(m, r);
                case RotRect rr when boxed is IShapeMethods<RotRect> m: return op.Run(m, rr);
                case Segment seg when boxed is IShapeMethods<Segment> m: return op.Run(m, seg);
                case Ray ray when boxed is IShapeMethods<Ray> m: return op.Run(m, ray);
                case Line line when boxed is IShapeMethods<Line> m: return op.Run(m, line);
                case Sector sec when boxed is IShapeMethods<Sector> m: return op.Run(m, sec);
            }
            // The message names both the calling shape's type and the argument's runtime type.
            throw new NotSupportedException($"{typeof(T).Name} does not support {s.GetType().Name}.");
        }

        /// <summary>
        /// A generic Run per operation lets this one Dispatch serve all six operations, each
        /// calling its typed interface member with TOther fixed by the matched case.
        /// </summary>
        interface IShapeOp<TResult>
        {
            TResult Run<TOther>(IShapeMethods<TOther> shape, in TOther other);
        }

        sealed class ContainsOp : IShapeOp<bool>
        {
            /// <summary>
            /// The operations hold no state, so each has one shared instance for all calls.
            /// </summary>
            public static readonly ContainsOp Instance = new();
            public bool Run<TOther>(IShapeMethods<TOther> shape, in TOther other) => shape.Contains(in other);
        }

        sealed class ContainedByOp : IShapeOp<bool>
        {
            public static readonly ContainedByOp Instance = new();
            public bool Run<TOther>(IShapeMethods<TOther> shape, in TOther other) => shape.ContainedBy(in other);
        }

        sealed class IntersectsWithOp : IShapeOp<bool>
        {
            public static readonly IntersectsWithOp Instance = new();
            public bool Run<TOther>(IShapeMethods<TOther> shape, in TOther other) => shape.IntersectsWith(in other);
        }

        sealed class FindIntersectionOp : IShapeOp<IShape?>
        {
            public static readonly FindIntersectionOp Instance = new();
            public IShape? Run<TOther>(IShapeMethods<TOther> shape, in TOther other) => shape.FindIntersection(in other);
        }

        sealed class DistanceToOp : IShapeOp<float>
        {
            public static readonly DistanceToOp Instance = new();
            public float Run<TOther>(IShapeMethods<TOther> shape, in TOther other) => shape.DistanceTo(in other);
        }

        sealed class DistanceSquaredToOp : IShapeOp<float>
        {
            public static readonly DistanceSquaredToOp Instance = new();
            public float Run<TOther>(IShapeMethods<TOther> shape, in TOther other) => shape.DistanceSquaredTo(in other);
        }

        /// <summary>
        /// Each public method is Dispatch with one operation; T stays generic so the shape reaches
        /// Dispatch by reference and is boxed only there.
        /// </summary>
        public static bool Contains<T>(in T shape, in IShape s) where T : IShape
            => Dispatch(in shape, s, ContainsOp.Instance);

        public static bool ContainedBy<T>(in T shape, in IShape s) where T : IShape
            => Dispatch(in shape, s, ContainedByOp.Instance);

        public static bool IntersectsWith<T>(in T shape, in IShape s) where T : IShape
            => Dispatch(in shape, s, IntersectsWithOp.Instance);

        public static IShape? FindIntersection<T>(in T shape, in IShape s) where T : IShape
            => Dispatch(in shape, s, FindIntersectionOp.Instance);

        public static float DistanceTo<T>(in T shape, in IShape s) where T : IShape
            => Dispatch(in shape, s, DistanceToOp.Instance);

        public static float DistanceSquaredTo<T>(in T shape, in IShape s) where T : IShape
            => Dispatch(in shape, s, DistanceSquaredToOp.Instance);

        /// <summary>
        /// Tolerance for "on the line" tests, in world units.
        /// </summary>
        internal const float Epsilon = 1e-5f;
    }
}
