/*
 * Hashes System.Drawing.SizeF by combining the shared hasher's hashes of Width and Height with
 * multiplier 23.
 */
namespace Halfling.PortableHashing.DefaultHashers
{
    using System;

    [DefaultPortableHasher]
    public class SizeFHasher : IPortableHasher
    {
        public bool CanPortableHash(PortableHasher h, Type type)
        {
            return type == typeof(System.Drawing.SizeF);
        }

        public int GetPortableHash(PortableHasher h, object obj, Type type)
        {
            var size = (System.Drawing.SizeF)obj;
            var hashCode = 17;
            // For Width hash 1 and Height hash 2, the result is 391 + 1 = 392, then 392·23 + 2 =
            // 9018.
            hashCode = (hashCode * 23) + h.GetPortableHash(size.Width);
            hashCode = (hashCode * 23) + h.GetPortableHash(size.Height);
            return hashCode;
        }
    }
}
