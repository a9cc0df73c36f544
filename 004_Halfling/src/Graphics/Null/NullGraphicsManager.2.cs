/*
 * Implements a graphics manager whose drawing, clearing and shader-constant callbacks do nothing,
 * so code above it can run its frame loop without a rendering device. The constructor fills in
 * fixed capabilities and the texture and shader factories before InitDefaultShader runs. The
 * factories, render target, shader and texture types hold this manager, so their
 * GetGraphicsManager reports it. Arrays and render targets are still real objects with sizes, so
 * callers can create and fill them, but nothing written to them is shown. Screenshot requests
 * throw NotSupportedException.
 */
using Halfling.Graphics.Text;
using Halfling.Geometry;
using System;
using Halfling.Windows;

namespace Halfling.Graphics.Null
{
    /// <summary>
    /// A graphics manager that does not do anything. Useful for testing.
    /// </summary>
    public partial class NullGraphicsManager : GraphicsManager
    {
        #region -- Properties --
        /// <summary>
        /// Reports true so callers that check it before drawing go ahead and call the no-op draw
        /// methods.
        /// </summary>
        public override bool CanRender => true;
        #endregion

        #region -- Constructor, Disposer --
        public NullGraphicsManager(Window win) : base(win)
        {
            // The maximum texture size is a fixed 8192 by 8192, not a limit queried from any
            // device.
            Capabilities = new GraphicsCapabilities(new IntVector2D(8192, 8192));

            // Textures and Shaders are assigned before InitDefaultShader runs, so both factories
            // exist by the time it is called.
            Textures = new NullTextureFactory(this);
            Shaders = new NullShaderFactory(this);

            InitDefaultShader();
        }
        #endregion

        #region -- Frame --
        public override DrawEnder BeginDraw()
        {
            // Returns the shared _drawEnder without setting up any frame state; EndDraw likewise
            // does nothing.
            return _drawEnder;
        }
        public override void EndDraw() { }
        #endregion

        #region -- Drawing --
        public override unsafe void Draw<T>(ref T primitive) { }
        public override void Draw<T>(GraphicsArray<T> array, int start, int count) { }
        public override void DrawInterleaved<T1, T2>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, int start, int count) { }
        public override void DrawInterleaved<T1, T2, T3>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, int start, int count) { }
        public override void DrawInterleaved<T1, T2, T3, T4>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, GraphicsArray<T4> array4, int start, int count) { }
        public override void DrawInterleaved<T1, T2, T3, T4, T5>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, GraphicsArray<T4> array4, GraphicsArray<T5> array5, int start, int count) { }
        public override void DrawInterleaved<T1, T2, T3, T4, T5, T6>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, GraphicsArray<T4> array4, GraphicsArray<T5> array5, GraphicsArray<T6> array6, int start, int count) { }
        public override void DrawInterleaved<T1, T2, T3, T4, T5, T6, T7>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, GraphicsArray<T4> array4, GraphicsArray<T5> array5, GraphicsArray<T6> array6, GraphicsArray<T7> array7, int start, int count) { }
        public override void DrawInterleaved<T1, T2, T3, T4, T5, T6, T7, T8>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3, GraphicsArray<T4> array4, GraphicsArray<T5> array5, GraphicsArray<T6> array6, GraphicsArray<T7> array7, GraphicsArray<T8> array8, int start, int count) { }
        #endregion

        #region -- Clear --
        public override void Clear(Color? color, float? depth, byte? stencil) { }
        #endregion

        #region -- Constructors --
        public override RenderTarget CreateRenderTarget(IntVector2D size)
            => new NullRenderTarget(this, size);

        /// <summary>
        /// Both overloads return a memory-backed NullGraphicsArray; the second one is sized to
        /// initData.Length.
        /// </summary>
        public override GraphicsArray<T> CreateGraphicsArray<T>(int size, PerformanceMode perfMode)
            => new NullGraphicsArray<T>(size, perfMode);
        public override GraphicsArray<T> CreateGraphicsArray<T>(T[] initData, PerformanceMode perfMode)
            => new NullGraphicsArray<T>(initData.Length, perfMode);
        #endregion

        #region -- Misc --
        /// <summary>
        /// Both screenshot methods throw NotSupportedException, the second at the call itself
        /// rather than through the returned task, since the method is not async.
        /// </summary>
        public override System.Drawing.Bitmap GetLastFrameScreenShot() => throw new NotSupportedException();
        public override System.Threading.Tasks.Task<System.Drawing.Bitmap> GetEndOfFrameScreenShot() => throw new NotSupportedException();
        public override void CopyBackBufferTo(RenderTarget target, IntRect sourceRect, IntVector2D destLoc, bool copyRgba = true, bool copyDepthStencil = true) { }
        /// <summary>
        /// Returns only the runtime type name, so a subclass would report its own name.
        /// </summary>
        public override string GetDebugText()
        {
            return GetType().Name;
        }
        #endregion

        #region -- Override Functions --
        /// <summary>
        /// State and shader-constant changes are accepted and dropped, since there is no device
        /// state to update.
        /// </summary>
        protected override void OnStateChanged(RenderStateProperty changedProperty) { }
        protected override void OnCurrentBoolConstantChanged(ShaderConstant curConstant, bool value) { }
        protected override void OnCurrentIntConstantChanged(ShaderConstant curConstant, int value) { }
        protected override void OnCurrentFloatConstantChanged(ShaderConstant curConstant, float value) { }
        protected override void OnCurrentVector2DConstantChanged(ShaderConstant curConstant, Vector2D value) { }
        protected override void OnCurrentVector3DConstantChanged(ShaderConstant curConstant, Vector3D value) { }
        protected override void OnCurrentVector4DConstantChanged(ShaderConstant curConstant, Vector4D value) { }
        protected override void OnCurrentColorConstantChanged(ShaderConstant curConstant, Color value) { }
        protected override unsafe void OnCurrentMatrixConstantChanged(ShaderConstant curConstant, Matrix* value) { }
        protected override void OnCurrentTextureConstantChanged(ShaderConstant curConstant, Texture value) { }
        #endregion
    }
}
