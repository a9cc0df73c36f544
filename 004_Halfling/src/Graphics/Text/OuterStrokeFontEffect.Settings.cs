using Halfling.Geometry;
using Halfling.Serialization;

namespace Halfling.Graphics.Text
{
    // The settings of OuterStrokeFontEffect, read from the font's data, and the cells of its
    // distance map.
    internal partial class OuterStrokeFontEffect
    {
        /// <summary>
        /// The color of the stroke.
        /// </summary>
        [Serialize]
        public IntColor Color { get; set; } = IntColor.Black;

        /// <summary>
        /// How fast the stroke fades with distance from the glyph: the alpha is
        /// (1 - distance / thickness) to this power, so 0 gives a hard edge.
        /// </summary>
        [Serialize(Optional = true)]
        public float Falloff { get; set; } = 1;

        /// <summary>
        /// The part of the thickness that grows with the font size, in pixels per pixel of font size.
        /// </summary>
        [Serialize(Optional = true)]
        public float RelativeThickness { get; set; }

        /// <summary>
        /// The part of the thickness that is the same at every font size, in pixels.
        /// </summary>
        [Serialize(Optional = true)]
        public float AbsoluteThickness { get; set; } = 1;

        private partial struct DistLoc
        {
            /// <summary>
            /// The squared distance to the nearest glyph pixel.
            /// </summary>
            public int SqrDist;
            /// <summary>
            /// The nearest glyph pixel, in distance map coordinates.
            /// </summary>
            public IntVector2 NearestLoc;
        }
    }
}
