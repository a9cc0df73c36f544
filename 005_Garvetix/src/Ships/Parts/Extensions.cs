using Garvetix.Ships.Parts;
using Halfling.Geometry;

namespace Garvetix.Ships.Parts
{
    static class Extensions
    {
        /// <summary>
        /// Rotates the eight adjacency bits by two bits per quarter turn, wrapping the top bits
        /// round to the bottom. For example, with rot 1, bit 0 moves to bit 2 and bits 6 and 7 move
        /// to bits 0 and 1.
        /// </summary>
        public static AdjacencyFlags Rotate(this AdjacencyFlags flags,
                                            int rot)
        {
            var c = (byte)flags;
            // A negative rot gives a negative remainder and falls to the default case, so the
            // flags come back unrotated.
            switch (rot % 4)
            {
                case 1:
                {
                    return (AdjacencyFlags)(
                            ((c & 0x3F) << 2) |
                            ((c & 0xC0) >> 6));
                }
                case 2:
                {
                    return (AdjacencyFlags)(
                            ((c & 0xF) << 4) |
                            ((c & 0xF0) >> 4));
                }
                case 3:
                {
                    return (AdjacencyFlags)(
                            ((c & 0x03) << 6) |
                            ((c & 0xFC) >> 2));
                }
                default:
                {
                    return flags;
                }
            }
        }

        /// <summary>
        /// Mirrors the adjacency bits left to right when <paramref name="flipX"/> (top left swaps
        /// with top right, left with right, bottom left with bottom right), then rotates them by
        /// <paramref name="rot"/> quarter turns as <see cref="Rotate"/> does.
        /// </summary>
        public static AdjacencyFlags RotateFlip(this AdjacencyFlags flags, int rot, bool flipX)
        {
            if (flipX)
            {
                var c = (byte)flags;
                flags = (AdjacencyFlags)(
                        (c & 0x22) |
                        ((c & 0x01) << 2) | ((c & 0x04) >> 2) |
                        ((c & 0x08) << 4) | ((c & 0x80) >> 4) |
                        ((c & 0x10) << 2) | ((c & 0x40) >> 2));
            }
            return flags.Rotate(rot);
        }
    }
}
