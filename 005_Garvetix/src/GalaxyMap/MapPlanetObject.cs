/*
 * Defines a planet on the galaxy map: a map object whose style, seed, light direction, optional
 * orbit centre, name and background scale are saved reflectively. Both constructors set that state
 * and then call AddComponents. AddComponents attaches a renderer for the planet itself, an orbit
 * circle when OrbitsAround is set, and a name label when PlanetName is non-empty. The planet
 * renderer starts from a 4×4 planet. Each time the game raises Pushing, it regenerates the planet
 * on a task queue at doubling sizes up to the rules' pixel size. GetBackgroundPlanetObjectInfo
 * hands the same style, seed and light to the background renderer.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Garvetix.Backgrounds;
using Garvetix.Data;
using Garvetix.Generators.Planets;
using Garvetix.Gui;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Performance;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.GalaxyMap;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Planet")]
class MapPlanetObject : MapObject
{
    [Serialize] public ID<PlanetStyleRules> StyleID { get; private set; }
    /// <summary>
    /// Looked up in the global rules on every access, keyed by StyleID.
    /// </summary>
    public PlanetStyleRules Style => GameApp.Rules.Planets.Styles[StyleID];

    [Serialize(Optional = true)] public uint Seed { get; private set; }

    [Serialize(Optional = true)] public Vector3 LightNormal { get; private set; }

    [Serialize(Optional = true)] public Vector2? OrbitsAround { get; private set; }

    [Serialize(Optional = true)] public string PlanetName { get; private set; }

    [Serialize(Optional = true)] public float BackgroundScaleFactor { get; private set; }

    public Planet Planet => _mpr.Planet;

    /// <summary>
    /// Grows with the cube of UniformScale; e.g. a scale of 2 gives 4.1887903 × 8 ≈ 33.51.
    /// </summary>
    public float Mass => 4.1887903f * (UniformScale * UniformScale * UniformScale);

    /// <summary>
    /// Assigned in AddComponents; Planet reads through it, so it has no value until the components
    /// exist.
    /// </summary>
    private MapPlanetRenderer _mpr;

    public MapPlanetObject(Vector2 loc, float scale, float backgroundScaleFactor, ID<PlanetStyleRules> styleID, uint seed,
        Vector3 lightNormal, Vector2? orbitsAround, string planetName)
        : base(loc, scale)
    {
        BackgroundScaleFactor = backgroundScaleFactor;
        StyleID = styleID;
        Seed = seed;
        LightNormal = lightNormal;
        OrbitsAround = orbitsAround;
        PlanetName = planetName;
        // Must run last: the renderers read Style, Seed, OrbitsAround and PlanetName in their
        // constructors.
        AddComponents();
    }

    /// <summary>
    /// The base reads the common object fields, then the members marked [Serialize] here are read
    /// reflectively, mirroring WriteTo.
    /// </summary>
    [GenericConstructor]
    private MapPlanetObject(GenericSerialReader reader)
        : base(reader)
    {
        // The reflective read has to finish before AddComponents for the same reason as in the
        // other constructor.
        reader.ReflectiveRead(this);
        AddComponents();
    }
    private void AddComponents()
    {
        Components.Add(_mpr = new MapPlanetRenderer(this));

        if (OrbitsAround.HasValue)
        {
            Components.Add(new OrbitRenderer(this));
        }

        if (!string.IsNullOrEmpty(PlanetName))
        {
            Components.Add(new NameRenderer(this));
        }
    }

    public override void WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
    {
        base.WriteTo(writer, progressTracker, member);
        // Base fields first, then this type's members, the same order the reading constructor
        // uses.
        writer.ReflectiveWrite(this);
    }

    public BackgroundPlanetObjectInfo GetBackgroundPlanetObjectInfo()
    {
        // The background's scale is the map scale times BackgroundScaleFactor; e.g. 2 × 0.5 gives
        // 1.
        return new BackgroundPlanetObjectInfo(
            StyleID,
            Seed,

            LightNormal,
            Location,
            Direction.Zero,
            UniformScale * BackgroundScaleFactor);
    }

    private class MapPlanetRenderer : SceneComponent, IDisposable
    {
        private readonly MapPlanetObject _obj;
        private readonly Rect _rect;

        /// <summary>
        /// Cancelled by Dispose, which stops any level-of-detail pass still running.
        /// </summary>
        private readonly CancellationTokenSource _cancelSource = new();

        public Planet Planet { get; private set; }

        public MapPlanetRenderer(MapPlanetObject obj)
        {
            _obj = obj;
            // A small 4×4 planet with bilinear sampling, shown until a larger one is generated.
            Planet = new Planet(
                obj.Style,
                new IntVector2(4, 4),
                obj.Seed,
                overrideSampleMode: TextureSampleMode.Bilinear);
            RenderBucket = 5;
            
            // The draw rect is fixed here, from the location and scale at construction.
            _rect = Rect.CenteredOn(obj.Location, obj.Scale);
        }

        public void Dispose()
        {
            _cancelSource.Cancel();
            Planet.Dispose();
            Planet = null!;
        }

        protected override void OnComponentActivated()
        {
            var game = ((MapRoot)RootNode).Game;
            // Each Pushing event starts a new generation pass from 8×8.
            game.Pushing += (_, _) => GeneratePlanetLODs(game.SingleThreadTaskQueue);
        }

        private async void GeneratePlanetLODs(ThreadedTaskQueue taskQueue)
        {
            // Sizes double each pass while both fit the final size. A 64×64 target gives 8, 16, 32
            // and 64. A 100×100 target stops after 64, since 128 exceeds it.
            int width = 8, height = 8;

            var finalSize = GameApp.Rules.GalaxyMap.PlanetPixelSize;

            while (width <= finalSize.X && height <= finalSize.Y)
            {
                var w = Mathx.Min(width, finalSize.X);
                var h = Mathx.Min(height, finalSize.Y);
                // Only a pass that lands exactly on the final size uses the planet's own sample
                // mode; every other pass is bilinear.
                var overrideSampleMode =
                    width == finalSize.X && height == finalSize.Y
                    ? null
                    : (TextureSampleMode?)TextureSampleMode.Bilinear;
                Planet scaledUp;
                try
                {
                    // Built on the queue with the renderer's token, so Dispose can cut the work
                    // short.
                    scaledUp = await taskQueue.Run(ttq => new Planet(
                        _obj.Style,
                        new IntVector2(w, h),
                        _obj.Seed,
                        _cancelSource.Token,
                        overrideSampleMode: overrideSampleMode));
                }
                catch (TaskCanceledException)
                {
                    // A cancelled pass ends the loop, and the planet already shown stays in place.
                    break;
                }

                // Disposal can happen during the await; the fresh planet is then discarded and
                // Planet is left alone.
                if (_cancelSource.IsCancellationRequested)
                {
                    scaledUp.Dispose();
                    return;
                }

                // The old planet is released only once its replacement is ready, so Draw always
                // has one to show.
                Planet.Dispose();
                Planet = scaledUp;

                width *= 2;
                height *= 2;
            }
        }

        protected override Rect? GetRenderBounds(
            SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
        {
            return _rect;
        }

        protected override void Draw(
            SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
        {
            Planet.Draw(_rect, _obj.LightNormal, App.Clock.Time);
        }
    }

    private class OrbitRenderer : SceneComponent
    {
        private readonly Circle _orbit;
        private readonly Rect _bounds;

        public OrbitRenderer(MapPlanetObject obj)
        {
            // The radius is the planet's distance to the orbit centre; e.g. a planet at (3,4)
            // orbiting (0,0) gives 5.
            _orbit = new Circle(obj.OrbitsAround!.Value, obj.Location.DistanceTo(obj.OrbitsAround!.Value));
            _bounds = _orbit.BoundingRect;

            RenderBucket = 4;
        }

        protected override Rect? GetRenderBounds(
            SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
        {
            return _bounds;
        }

        protected override void Draw(
            SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
        {
            var cr = GameApp.Rules.GalaxyMap.PlanetOrbitCircle;

            var oldThickness = cr.Thickness;
            // Thickness scales with the node's scale and the square root of the camera's scale;
            // e.g. 2 × 1 × √4 = 4. The shared rules object is restored below, so other orbits
            // start from the original value.
            cr.Thickness = oldThickness * Node.UniformScale * Mathx.Sqrt(camera.Node.UniformScale);
            // Centres the ring on the orbit line: radius 5 and thickness 4 give an inner radius of
            // 3, so the ring spans 3 to 7.
            cr.InnerRadius = _orbit.Radius - cr.Thickness / 2;

            cr.Draw(App.Graphics, _orbit.Center, Color.White);

            cr.Thickness = oldThickness;
        }
    }

    private class NameRenderer : SceneComponent, IDisposable
    {
        private readonly MapPlanetObject _obj;
        private readonly TextRenderer _tr;
        private readonly Rect _bounds;
        /// <summary>
        /// Fade level from 0 to 1, kept across frames and moved toward its target in Draw.
        /// </summary>
        private float _alpha;

        public NameRenderer(MapPlanetObject obj)
        {
            _obj = obj;

            _tr = new TextRenderer(obj.PlanetName);
            _tr.Font = WidgetRules.Instance.ShadowFont;
            _tr.FontSize = GameApp.Rules.GalaxyMap.PlanetNameFontSize;
            _tr.FontStyle = GameApp.Rules.GalaxyMap.PlanetNameFontStyle;
            _tr.HAlignment = GameApp.Rules.GalaxyMap.PlanetNameHAlignment;
            _tr.VAlignment = GameApp.Rules.GalaxyMap.PlanetNameVAlignment;
            _tr.Clip = false;
            _tr.UseOrthographicTransforms = true;

            // Same square as the planet renderer, so the label is drawn only when the planet is in
            // view.
            _bounds = Rect.CenteredOn(obj.Location, obj.Scale);

            RenderBucket = 20;
        }

        public void Dispose()
        {
            _tr.Dispose();
        }

        protected override Rect? GetRenderBounds(
            SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
        {
            return _bounds;
        }

        /// <summary>
        /// The name fades in while the cursor is within <see cref="MapRules.PlanetNameShowDist"/>
        /// of the planet and out after: a line from the planet to the name's place, the name there
        /// and a line under it.
        /// </summary>
        protected override void Draw(
            SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
        {
            var rules = GameApp.Rules.GalaxyMap;
            bool show = ((MapRoot)root).WorldMouseLoc.DistanceTo(_obj.Location) <= rules.PlanetNameShowDist;
            Time fadeTime = show ? rules.PlanetNameFadeInTime : rules.PlanetNameFadeOutTime;
            // Each frame steps by DeltaTime over the fade time; e.g. 1/60 s over 0.25 s is about
            // 0.067, roughly 15 frames. A zero fade time steps by 1 and switches at once.
            _alpha = Mathx.MoveToward(_alpha, show ? 1f : 0f, fadeTime > 0 ? App.Clock.DeltaTime / fadeTime : 1f);
            // Once fully faded out, nothing is drawn.
            if (_alpha <= 0)
            {
                return;
            }

            var fade = new Color(1, 1, 1, _alpha);
            Vector2 anchor = _obj.Location + rules.PlanetNameWorldOffset;
            App.Graphics.SetToMaterial(null);
            App.Graphics.Draw(new Seg(_obj.Location, anchor, rules.PlanetNameLineColor * fade));

            // The text is placed in screen pixels with a zero-size rect, so the rules' alignments
            // decide where it sits around the anchor.
            Vector2 screen = viewport.TransformScreenPointFromWorld(anchor);
            _tr.Rect = new IntRect((int)screen.X, (int)screen.Y, 0, 0);
            _tr.Color = rules.PlanetNameFontColor * fade;
            _tr.Draw();

            var textRect = _tr.BoundingRect;
            // The underline uses the text's screen-space bounds, so it is drawn under a pixel
            // orthographic projection to match.
            using (App.Graphics.PushTransform(Matrix.ProjectionOrthographic(App.Graphics, 1.0f)))
            {
                App.Graphics.SetToMaterial(null);
                App.Graphics.Draw(new Seg(textRect.BottomLeftCorner, textRect.BottomRightCorner, rules.PlanetNameUnderlineColor * fade));
            }
        }
    }
}
