using System;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Halfling.Scene2D
{
    /// <summary>
    /// Shows what a <see cref="SceneCamera"/> sees in an area of the screen, and maps between
    /// screen pixels and the world.
    /// </summary>
    public class SceneViewport
    {
        public SceneViewport(SceneViewport? copySettingsFrom = null, SceneCamera? camera = null)
        {
            if (copySettingsFrom != null)
            {
                Camera = copySettingsFrom.Camera;
                _screenRect = copySettingsFrom._screenRect;
                AspectMode = copySettingsFrom.AspectMode;
                ClearColor = copySettingsFrom.ClearColor;
                ClearDepth = copySettingsFrom.ClearDepth;
                ClearStencil = copySettingsFrom.ClearStencil;
                RenderMask = copySettingsFrom.RenderMask;
                ForcePixelOrthographicLens = copySettingsFrom.ForcePixelOrthographicLens;
                PixelOrthographicFactor = copySettingsFrom.PixelOrthographicFactor;
            }
            if (camera != null)
                Camera = camera;
        }

        public event EventHandler<EventArgs>? BeforeDraw;
        public event EventHandler<EventArgs>? AfterDraw;

        public SceneCamera? Camera { get; set; }

        /// <summary>
        /// The screen area (in pixels) the viewport draws into; until one is set, the whole window.
        /// </summary>
        public Rect ScreenRect { get => _screenRect ?? new IntRect(IntVector2.Zero, App.Window.Size); set => _screenRect = value; }

        private Rect? _screenRect;

        public AspectMode AspectMode { get; set; } = AspectMode.Extend;

        /// <summary>
        /// What the area is cleared to before drawing; null leaves that buffer as it is.
        /// </summary>
        public Color? ClearColor { get; set; } = Color.Black;
        public float? ClearDepth { get; set; } = 1f;
        public byte? ClearStencil { get; set; } = 0;

        /// <summary>
        /// The render layers shown: bit n shows layer n.
        /// </summary>
        public uint RenderMask { get; set; } = uint.MaxValue;

        /// <summary>
        /// When set the lens is worked out from the screen area instead: one world unit (before the
        /// camera's scale) is <see cref="PixelOrthographicFactor"/> pixels.
        /// </summary>
        public bool ForcePixelOrthographicLens { get; set; }

        public float PixelOrthographicFactor { get; set; } = 1f;

        /// <summary>
        /// The lens as fitted to the screen area: the size, in camera units, the area shows.
        /// </summary>
        public Vector2 EffectiveLensSize
        {
            get
            {
                Vector2 screen = ScreenRect.Size;
                if (ForcePixelOrthographicLens)
                    return screen / PixelOrthographicFactor;

                Vector2 lens = Camera?.LensSize ?? new Vector2(1f, 1f);
                if (screen.X <= 0f || screen.Y <= 0f)
                    return lens;
                float aspect = screen.X / screen.Y;
                switch (AspectMode)
                {
                    case AspectMode.Bounds:
                        return lens;
                    case AspectMode.FixedWidth:
                        return new Vector2(lens.X, lens.X / aspect);
                    case AspectMode.AdjustHorizontal:
                        return new Vector2(lens.Y * aspect, lens.Y);
                    default:
                        return aspect > lens.X / lens.Y ? new Vector2(lens.Y * aspect, lens.Y) : new Vector2(lens.X, lens.X / aspect);
                }
            }
        }

        /// <summary>
        /// Pixels per camera unit, on each axis.
        /// </summary>
        private Vector2 PixelsPerUnit
        {
            get
            {
                Vector2 lens = EffectiveLensSize;
                Vector2 screen = ScreenRect.Size;
                return new Vector2(lens.X != 0f ? screen.X / lens.X : 1f, lens.Y != 0f ? screen.Y / lens.Y : 1f);
            }
        }

        private SceneNode CameraNode => Camera?.Node ?? throw new InvalidOperationException("The viewport has no camera on a node.");

        /// <summary>
        /// Maps world points to screen pixels (for drawing in world coordinates).
        /// </summary>
        public Matrix WorldToViewportTransform
        {
            get
            {
                SceneNode node = CameraNode;
                Vector2 worldScale = node.WorldScale;
                return Matrix.Translation(ScreenRect.Center) * Matrix.Scaling(PixelsPerUnit / worldScale)
                     * Matrix.RotationZ(-(float)node.WorldRotation) * Matrix.Translation(-node.WorldLocation);
            }
        }

        public Vector2 TransformScreenPointToWorld(Vector2 point)
        {
            return CameraNode.TransformPointToWorld((point - ScreenRect.Center) / PixelsPerUnit);
        }

        public Vector2 TransformScreenPointFromWorld(Vector2 point)
        {
            return CameraNode.TransformPointFromWorld(point) * PixelsPerUnit + ScreenRect.Center;
        }

        public Vector2 TransformScreenOffsetToWorld(Vector2 offset)
        {
            return CameraNode.TransformOffsetToWorld(offset / PixelsPerUnit);
        }

        public Vector2 TransformScreenOffsetFromWorld(Vector2 offset)
        {
            return CameraNode.TransformOffsetFromWorld(offset) * PixelsPerUnit;
        }

        public T TransformScreenShapeToWorld<T>(T shape) where T : struct, IShape => (T)TransformScreenShapeToWorld((IShape)shape);

        public T TransformScreenShapeFromWorld<T>(T shape) where T : struct, IShape => (T)TransformScreenShapeFromWorld((IShape)shape);

        public IShape TransformScreenShapeToWorld(IShape shape)
        {
            SceneNode node = CameraNode;
            return SceneNode.TransformShape(shape, TransformScreenPointToWorld, TransformScreenOffsetToWorld,
                r => node.TransformRotationToWorld(r), node.WorldUniformScale / PixelsPerUnit.X);
        }

        public IShape TransformScreenShapeFromWorld(IShape shape)
        {
            SceneNode node = CameraNode;
            return SceneNode.TransformShape(shape, TransformScreenPointFromWorld, TransformScreenOffsetFromWorld,
                r => node.TransformRotationFromWorld(r), PixelsPerUnit.X / node.WorldUniformScale);
        }

        /// <summary>
        /// The part of the world the screen area shows.
        /// </summary>
        public RotRect GetWorldViewRect() => TransformScreenShapeToWorld(new RotRect(ScreenRect, Direction.Zero));

        /// <summary>
        /// Clears the screen area as set, then has the camera's scene draw what the camera sees.
        /// </summary>
        public void Draw()
        {
            SceneCamera? camera = Camera;
            SceneRoot? root = camera?.RootNode;
            if (camera == null || root == null)
                return;

            BeforeDraw?.Invoke(this, EventArgs.Empty);
            if (ClearColor != null || ClearDepth != null || ClearStencil != null)
                App.Graphics.Clear(ClearColor, ClearDepth, ClearStencil);
            using (App.Graphics.PushTransform(WorldToViewportTransform))
                root.Draw(this, camera, GetWorldViewRect(), RenderMask);
            AfterDraw?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Hands the mouse, in world coordinates, to the camera's scene.
        /// </summary>
        public void Input()
        {
            SceneRoot? root = Camera?.RootNode;
            if (root == null)
                return;
            root.Input(TransformScreenPointToWorld(App.Mouse.Location), this);
        }
    }
}
