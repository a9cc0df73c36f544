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
    }
}
