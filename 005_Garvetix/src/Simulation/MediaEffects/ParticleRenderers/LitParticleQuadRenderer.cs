/*
 * Renders particle quads that carry a per-vertex light normal, and can repeat the draw into the
 * simulation's normals and diffuse targets. LitParticleGeometry adds a GPU array of light-normal
 * quads to the standard per-particle arrays. The renderer sizes that array alongside the others in
 * PreUpdateGeometry and streams all seven arrays in DrawGeometryImpl. Each draw first goes to the
 * current target. If a SimRoot on the DataStack supplies normals or diffuse targets, it is drawn
 * again into each with its own shader, after which the earlier target is restored and those
 * targets are bound as textures.
 */
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Particles;
using Halfling.Particles.Renderers;
using Halfling.Random;
using Halfling.Serialization;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Garvetix.Simulation.MediaEffects.ParticleRenderers;

internal class LitParticleGeometry : StandardParticleGeometry
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct LightNormalVert
    {
        /// <summary>
        /// The normal travels in texture coordinate slot 0 as a three-component vector.
        /// </summary>
        [VertexField(Semantic.TextureCoordinate, 0)]
        public Vector3 LightNormal;
    }

    /// <summary>
    /// The index list 0,1,2 and 1,3,2 splits each four-vertex quad into two triangles sharing
    /// corners 1 and 2.
    /// </summary>
    [CustomPrimitive(
        UnderlyingPrimitiveType.TriangleList,
        indicesPerPrimitive: 2,
        typeof(LightNormalVert),
        new ushort[] { 0, 1, 2, 1, 3, 2 })]
    public struct LightNormalQuad
    {
        public LightNormalVert V1;
        public LightNormalVert V2;
        public LightNormalVert V3;
        public LightNormalVert V4;

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        public LightNormalQuad(Vector3 lightNormal)
        {
            V1.LightNormal = lightNormal;
            V2.LightNormal = lightNormal;
            V3.LightNormal = lightNormal;
            V4.LightNormal = lightNormal;
        }
    }

    public GraphicsArray<LightNormalQuad>? LightNormalQuads;

    public override void Dispose()
    {
        base.Dispose();
        // The array stays null until PreUpdateGeometry creates it, hence the null-conditional
        // call.
        LightNormalQuads?.Dispose();
    }
}

[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[SerialDerivedType(TypeName = SerialType)]
internal class LitParticleQuadRenderer : StandardParticleQuadRenderer<LitParticleGeometry>
{
    public new const string SerialType = "LitQuadRenderer";

    [Serialize(Optional = true)]
    [Editable(Name = "Light Normal (In, Vector3)")]
    public ParticleDataID LightNormalIn { get; set; } = ParticleDataID.Allocate("light_normal");

    [Serialize(Optional = true)]
    [Editable]
    public Shader? DiffuseShader { get; set; }

    [Serialize]
    [Editable]
    public Shader NormalsShader { get; set; }

    protected override LitParticleGeometry CreateGeometry(GraphicsManager gfx, int count)
    {
        // The count is unused here; the arrays are left to PreUpdateGeometry.
        return new LitParticleGeometry();
    }

    protected override void PreUpdateGeometry(GraphicsManager gfx, ParticleSystemState state, LitParticleGeometry geometry)
    {
        base.PreUpdateGeometry(gfx, state, geometry);
        // Passed by ref so the helper can create or replace the array to match the current
        // particle count.
        UpdateGraphicsArray(gfx, ref geometry.LightNormalQuads, state.ParticleCount);
    }

    protected override void DrawGeometryImpl(GraphicsManager gfx, ParticleSystemState state, LitParticleGeometry geometry, int count)
    {
        void _Draw()
        {
            // The null-forgiving arrays rely on PreUpdateGeometry having run before drawing.
            gfx.DrawInterleaved(
                geometry.CenterQuads!,
                geometry.ScaleQuads!,
                geometry.RotQuads!,
                geometry.ColorQuads!,
                geometry.UvQuads!,
                geometry.OffsetQuads!,
                geometry.LightNormalQuads!,
                firstQuad: 0,
                quadCount: count);
        }
        
        _Draw();

        if (DataStack.TryGetValue(out SimRoot? sim))
        {
            if (sim.Rendering.NormalsTarget is not null || sim.Rendering.DiffuseTarget is not null)
            {
                var prevTarget = App.Graphics.RenderTarget;
                
                if (sim.Rendering.NormalsTarget is not null)
                {
                    // Unbinds the normals texture before drawing into that same target, so it is
                    // not sampled while being written.
                    App.Graphics.SetTexture(ShaderConstantIDs.NormalsTarget, null);
                    App.Graphics.RenderTarget = sim.Rendering.NormalsTarget;
                    App.Graphics.Shader = NormalsShader;
                    _Draw();
                }
                if (sim.Rendering.DiffuseTarget is not null)
                {
                    App.Graphics.SetTexture(ShaderConstantIDs.DiffuseTarget, null);
                    App.Graphics.RenderTarget = sim.Rendering.DiffuseTarget;
                    App.Graphics.Shader = DiffuseShader ?? DefaultParticleShader;
                    _Draw();
                }

                // Restoring the earlier target before rebinding lets later draws go to it while
                // sampling the freshly drawn normals and diffuse targets.
                App.Graphics.RenderTarget = prevTarget;
                
                if (sim.Rendering.NormalsTarget is not null)
                    App.Graphics.SetTexture(ShaderConstantIDs.NormalsTarget, sim.Rendering.NormalsTarget);
                if (sim.Rendering.DiffuseTarget is not null)
                    App.Graphics.SetTexture(ShaderConstantIDs.DiffuseTarget, sim.Rendering.DiffuseTarget);
            }
        }
    }
}
