using Halfling.Geometry;

namespace Halfling.Graphics
{
    // The fields and defaults of CircleRenderer: a full white ring of 32 quads showing the whole
    // texture, drawn with the default circle shader and alpha blending.
    public partial class CircleRenderer
    {
        /// <summary>
        /// The shader circles use when their material has none.
        /// </summary>
        public static readonly Shader DefaultCircleShader;

        private Color p_innerVertexColor = Color.White;
        private Color p_outerVertexColor = Color.White;
        private Rect p_uvRect = Quad.DefaultUVRect;
        private int p_quadCount = 32;
        private Arc p_arc = Arc.ThreeSixty;
        private float p_z;

        /// <summary>
        /// True when a setting changed since the quads were last built.
        /// </summary>
        private bool _needsRecomputeQuads = true;
        /// <summary>
        /// Made at the first draw.
        /// </summary>
        private GraphicsArray<Quad>? _quads;

        public CircleRenderer()
        {
            CopyFrom((IMaterial)null!);
        }

        /// <summary>
        /// A ring of <paramref name="quadCount"/> quads showing <paramref name="texture"/> (none for plain
        /// white), <paramref name="thickness"/> wide from <paramref name="innerRadius"/> outwards.
        /// </summary>
        public CircleRenderer(Texture? texture, float thickness, float innerRadius, int quadCount)
            : this()
        {
            Texture = texture!;
            Thickness = thickness;
            InnerRadius = innerRadius;
            QuadCount = quadCount;
        }

        /// <summary>
        /// A renderer with the settings of <paramref name="copyFrom"/> (see <see cref="CopyFrom(CircleRenderer)"/>).
        /// </summary>
        public CircleRenderer(CircleRenderer copyFrom)
            : this()
        {
            CopyFrom(copyFrom);
        }
    }
}
