/*
 * Draws each particle as a quad built from six parallel graphics arrays: center, scale, rotation,
 * color, UV and corner offset. Each element holds one value copied into the quad's four vertices.
 * PreUpdateGeometry sizes every array to the particle count before the updates write into it. An
 * array whose input ID is unset stays static and is filled once with a default, while set inputs
 * and centers use dynamic streaming. DrawGeometry then binds the shader and base size, and
 * DrawGeometryImpl issues the interleaved draw.
 */
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.IO;
using Halfling.Serialization;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static Halfling.Graphics.Quad;

namespace Halfling.Particles.Renderers
{
    public partial class StandardParticleGeometry : IDisposable
    {
        /// <summary>
        /// The arrays are created by PreUpdateGeometry, so any of them may still be null here.
        /// </summary>
        public virtual void Dispose()
        {
            CenterQuads?.Dispose();
            ScaleQuads?.Dispose();
            RotQuads?.Dispose();
            ColorQuads?.Dispose();
            UvQuads?.Dispose();
            OffsetQuads?.Dispose();
        }

        [StructLayout(LayoutKind.Sequential)]
        public partial struct ScaleQuad
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public ScaleQuad(float scale)
            {
                // Writing the same scale to all four vertices makes the value per particle, not
                // per corner.
                V1.Scale = scale;
                V2.Scale = scale;
                V3.Scale = scale;
                V4.Scale = scale;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public partial struct RotQuad
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public RotQuad(float rot)
            {
                V1.Rotation = rot;
                V2.Rotation = rot;
                V3.Rotation = rot;
                V4.Rotation = rot;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public partial struct ColorQuad
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public ColorQuad(Color color)
            {
                V1.Color = color;
                V2.Color = color;
                V3.Color = color;
                V4.Color = color;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public partial struct UvQuad
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public UvQuad(Rect uvRect)
            {
                // The corner order is V1 top-left, V2 top-right, V3 bottom-left and V4
                // bottom-right, which matches the corners in OffsetQuad.Instance.
                var left = uvRect.Left;
                var top = uvRect.Top;
                var right = uvRect.Right;
                var bottom = uvRect.Bottom;
                V1.TextureUV.X = left;
                V1.TextureUV.Y = top;
                V2.TextureUV.X = right;
                V2.TextureUV.Y = top;
                V3.TextureUV.X = left;
                V3.TextureUV.Y = bottom;
                V4.TextureUV.X = right;
                V4.TextureUV.Y = bottom;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public partial struct OffsetQuad
        {
            public OffsetQuad(Vector2 v1Offset, Vector2 v2Offset, Vector2 v3Offset, Vector2 v4offset)
            {
                V1.Offset = v1Offset;
                V2.Offset = v2Offset;
                V3.Offset = v3Offset;
                V4.Offset = v4offset;
            }

            static OffsetQuad()
            {
                // Gives the corners of a unit square centered on the particle, in the same vertex
                // order as UvQuad.
                Instance = new OffsetQuad(new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(-0.5f, 0.5f), new Vector2(0.5f, 0.5f));
            }
        }
    }

    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "StandardQuadRenderer")]
    public class StandardParticleQuadRenderer : StandardParticleQuadRenderer<StandardParticleGeometry>
    {
        /// <summary>
        /// Returns geometry with no arrays, which PreUpdateGeometry allocates on first use.
        /// </summary>
        protected override StandardParticleGeometry CreateGeometry(GraphicsManager gfx, int count) => new StandardParticleGeometry();

        /// <summary>
        /// Draws elements 0 to count-1 of all six arrays together.
        /// </summary>
        protected override void DrawGeometryImpl(GraphicsManager gfx, ParticleSystemState state, StandardParticleGeometry geometry, int count) =>
            gfx.DrawInterleaved(geometry.CenterQuads, geometry.ScaleQuads, geometry.RotQuads, geometry.ColorQuads, geometry.UvQuads, geometry.OffsetQuads, 0, count);
    }

    [ReflectiveSerialization(Explicit = true)]
    public abstract partial class StandardParticleQuadRenderer<TGeomtry> : BaseParticleRenderer<TGeomtry> where TGeomtry : StandardParticleGeometry
    {
        [Serialize(Optional = true)]
        public ParticleDataID LocationIn { get; set; }

        [Serialize(Optional = true)]
        public ParticleDataID? ScaleIn { get; set; }

        [Serialize(Optional = true)]
        public ParticleDataID? RotationIn { get; set; }

        [Serialize(Optional = true)]
        public ParticleDataID? ColorIn { get; set; }

        [Serialize(Optional = true)]
        public ParticleDataID? UvRectIn { get; set; }

        [Serialize(Optional = true)]
        public Vector2 BaseSize { get; set; }

        /// <summary>
        /// Does nothing, because PreUpdateGeometry sizes the arrays on every update.
        /// </summary>
        protected override void AllocateGeometry(TGeomtry geometry, int count) { }

        protected override void DeleteGeometry(TGeomtry geometry, int startIndex, int count, ParticleDeleteMode deleteMode) { }

        protected override void PreUpdateGeometry(GraphicsManager gfx, ParticleSystemState state, TGeomtry geometry)
        {
            int count = state.ParticleCount;
            // Centers always stream, so the default initWith is never written.
            UpdateGraphicsArray(gfx, ref geometry.CenterQuads, count, true, default);
            // Without ScaleIn, a static array is filled once with scale 1. The same rule gives
            // rotation 0, white color and the default UV rectangle below.
            UpdateGraphicsArray(gfx, ref geometry.ScaleQuads, count, ScaleIn.HasValue, new StandardParticleGeometry.ScaleQuad(1.0f));
            UpdateGraphicsArray(gfx, ref geometry.RotQuads, count, RotationIn.HasValue, new StandardParticleGeometry.RotQuad(0.0f));
            UpdateGraphicsArray(gfx, ref geometry.ColorQuads, count, ColorIn.HasValue, new StandardParticleGeometry.ColorQuad(Color.White));
            UpdateGraphicsArray(gfx, ref geometry.UvQuads, count, UvRectIn.HasValue, new StandardParticleGeometry.UvQuad(Quad.DefaultUVRect));
            // Corner offsets never change, so they are always static.
            UpdateGraphicsArray(gfx, ref geometry.OffsetQuads, count, false, StandardParticleGeometry.OffsetQuad.Instance);
        }

        protected override void DrawGeometry(GraphicsManager gfx, ParticleSystemState state, TGeomtry geometry, int count)
        {
            // A shader the caller has already set is kept.
            if (gfx.Shader == null)
                gfx.Shader = DefaultParticleShader;

            gfx.SetVector2(BuiltinShaderConstantIDs.BaseSize, BaseSize);

            DrawGeometryImpl(gfx, state, geometry, count);
        }

        protected static void UpdateGraphicsArray<T>(GraphicsManager gfx, ref GraphicsArray<T> ga, int requiredSize, bool dynamicDiscard, T initWith, bool forceReInit = false)
            where T : unmanaged
        {
            // Example: 10 particles still allocate 32 slots.
            requiredSize = Mathx.Max(requiredSize, 32);//minimum amount of particles
            // Recreates the array when it is missing or its mode no longer matches, for example
            // when ScaleIn becomes set after a static array was built.
            if (ga == null || dynamicDiscard != (ga.PerformanceMode == PerformanceMode.DynamicStreaming))
            {
                ga?.Dispose();
                if (dynamicDiscard)
                    ga = gfx.CreateGraphicsArray<T>(requiredSize, PerformanceMode.DynamicStreaming);
                else
                {
                    ga = gfx.CreateGraphicsArray<T>(requiredSize, PerformanceMode.Static);

                    for (int i = 0; i < requiredSize; i++)
                        ga[i] = initWith;
                }
            }
            else if (ga.Size < requiredSize)
            {
                // A streaming array grows to double the required size. For example, needing 40
                // with size 32 gives 80.
                if (dynamicDiscard)
                    ga.Resize(requiredSize * 2, false);
                else
                {
                    var oldSize = ga.Size;
                    ga.Resize(requiredSize, true);

                    // Static growth fills only the new slots, unless forceReInit is set. For
                    // example, from oldSize 32 to 50 it fills 32..49.
                    for (int i = forceReInit ? 0 : oldSize; i < requiredSize; i++)
                        ga[i] = initWith;
                }
            }
            else if (forceReInit)
            {
                // forceReInit refills the array even when no resize was needed.
                for (int i = 0; i < requiredSize; i++)
                    ga[i] = initWith;
            }
        }

        static StandardParticleQuadRenderer()
        {
            // A static constructor in a generic class runs once for each constructed type, so each
            // TGeomtry builds its own shader from the embedded source with entry points "vert" and
            // "pix".
            DefaultParticleShader = App.Graphics.Shaders.Create(HalflingCore.Properties.Resources.DefaultParticleShader, "vert", "pix");
        }
    }
}
