/*
 * Hashes System.Drawing.Size by seeding with 17 and folding in the Width and Height hashes with
 * multiplier 23.
 */
namespace Halfling.PortableHashing.DefaultHashers
{
    using System;

    [DefaultPortableHasher]
    public class SizeHasher : IPortableHasher
    {
        public bool CanPortableHash(PortableHasher h, Type type)
        {
            return type == typeof(System.Drawing.Size);
        }

        public int GetPortableHash(PortableHasher h, object obj, Type type)
        {
            var size = (System.Drawing.Size)obj;
            var hashCode = 17;
            hashCode = (hashCode * 23) + h.GetPortableHash(size.Width);
            // Height is added last, unscaled, so Width and Height swapped give a different hash
            // unless their hashes are equal.
            hashCode = (hashCode * 23) + h.GetPortableHash(size.Height);
            return hashCode;
        }
    }
}
