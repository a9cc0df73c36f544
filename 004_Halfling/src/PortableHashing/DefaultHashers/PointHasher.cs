/*
 * Hashes System.Drawing.Point by folding the hashes of X and Y into a value seeded with 17.
 */
namespace Halfling.PortableHashing.DefaultHashers
{
    using System;

    [DefaultPortableHasher]
    public class PointHasher : IPortableHasher
    {
        public bool CanPortableHash(PortableHasher h, Type type)
        {
            return type == typeof(System.Drawing.Point);
        }

        public int GetPortableHash(PortableHasher h, object obj, Type type)
        {
            // The unboxing cast needs an exact boxed Point, which is the only type CanPortableHash
            // accepts.
            var point = (System.Drawing.Point)obj;
            var hashCode = 17;
            // X is multiplied by 23 before Y is added, giving 8993 + 23·hash(X) + hash(Y).
            hashCode = (hashCode * 23) + h.GetPortableHash(point.X);
            hashCode = (hashCode * 23) + h.GetPortableHash(point.Y);
            return hashCode;
        }
    }
}
