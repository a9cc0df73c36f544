/*
 * Combines the shared hasher's hashes of a PointF's X and Y into one seeded value.
 */
namespace Halfling.PortableHashing.DefaultHashers
{
    using System;

    [DefaultPortableHasher]
    public class PointFHasher : IPortableHasher
    {
        public bool CanPortableHash(PortableHasher h, Type type)
        {
            return type == typeof(System.Drawing.PointF);
        }

        public int GetPortableHash(PortableHasher h, object obj, Type type)
        {
            var point = (System.Drawing.PointF)obj;
            var hashCode = 17;
            // With component hashes a and b, the result is 8993 + 23a + b, so swapping unequal
            // coordinates changes it.
            hashCode = (hashCode * 23) + h.GetPortableHash(point.X);
            hashCode = (hashCode * 23) + h.GetPortableHash(point.Y);
            return hashCode;
        }
    }
}
