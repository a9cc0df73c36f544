/*
 * Renders particle quads with a second per-vertex color. TwoColorParticleGeometry adds a GPU array
 * of Color2 quads to the standard arrays. The renderer sizes that array in PreUpdateGeometry after
 * the base arrays, and passes it as the seventh interleaved stream when drawing.
 */
using Halfling.Developer.Editing;
using Halfling.Graphics;
using Halfling.Particles;
using Halfling.Particles.Renderers;
using Halfling.Random;
using Halfling.Serialization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Garvetix.Simulation.MediaEffects.ParticleRenderers;

internal class TwoColorParticleGeometry : StandardParticleGeometry
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct Color2Vert
    {
        /// <summary>
        /// Bound to the color semantic at index 1, giving the shader a second color channel.
        /// </summary>
        [VertexField(Semantic.Color, 1)]
        public Color Color2;
    }

    /// <summary>
    /// Indices 0,1,2 and 1,3,2 build each quad from two triangles.
    /// </summary>
    [CustomPrimitive(
        UnderlyingPrimitiveType.TriangleList,
        indicesPerPrimitive: 2,
        typeof(Color2Vert),
        new ushort[] { 0, 1, 2, 1, 3, 2 })]
    public struct Color2Quad
    {
        public Color2Vert V1;
        public Color2Vert V2;
        public Color2Vert V3;
        public Color2Vert V4;

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public Color2Quad(Color color2)
        {
            V1.Color2 = color2;
            V2.Color2 = color2;
            V3.Color2 = color2;
            V4.Color2 = color2;
        }
    }

    public GraphicsArray<Color2Quad>? Color2Quads;

    public override void Dispose()
    {
        base.Dispose();
        // The array is null until PreUpdateGeometry creates it, so disposal is conditional.
        Color2Quads?.Dispose();
    }
}

[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[SerialDerivedType(TypeName = SerialType)]
internal class TwoColorParticleQuadRenderer : StandardParticleQuadRenderer<TwoColorParticleGeometry>
{
    public new const string SerialType = "TwoColorQuadRenderer";

    [Serialize(Optional = true)]
    [Editable(Name = "Color2 (In, Color)")]
    public ParticleDataID Color2In { get; set; } = ParticleDataID.Allocate("color2");

    protected override TwoColorParticleGeometry CreateGeometry(GraphicsManager gfx, int count)
    {
        return new TwoColorParticleGeometry();
    }

    protected override void PreUpdateGeometry(GraphicsManager gfx, ParticleSystemState state, TwoColorParticleGeometry geometry)
    {
        base.PreUpdateGeometry(gfx, state, geometry);
        // Passed by ref so the helper can create or replace the array for the current particle
        // count.
        UpdateGraphicsArray(gfx, ref geometry.Color2Quads, state.ParticleCount);
    }

    protected override void DrawGeometryImpl(GraphicsManager gfx, ParticleSystemState state, TwoColorParticleGeometry geometry, int count)
    {
        // The null-forgiving arrays depend on PreUpdateGeometry having created every field.
        gfx.DrawInterleaved(
            geometry.CenterQuads!,
            geometry.ScaleQuads!,
            geometry.RotQuads!,
            geometry.ColorQuads!,
            geometry.UvQuads!,
            geometry.OffsetQuads!,
            geometry.Color2Quads!,
            firstQuad: 0,
            quadCount: count);
    }
}
