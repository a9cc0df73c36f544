/*
 * Hashes System.Drawing.Color by its packed ARGB integer, through the shared hasher.
 */
namespace Halfling.PortableHashing.DefaultHashers
{
    using System;

    [DefaultPortableHasher]
    public class ColorHasher : IPortableHasher
    {
        public bool CanPortableHash(PortableHasher h, Type type)
        {
            return type == typeof(System.Drawing.Color);
        }

        public int GetPortableHash(PortableHasher h, object obj, Type type)
        {
            var color = (System.Drawing.Color)obj;
            // Only the ARGB value counts, so a named colour and a FromArgb colour with the same
            // channels hash alike.
            return h.GetPortableHash(color.ToArgb());
        }
    }
}
