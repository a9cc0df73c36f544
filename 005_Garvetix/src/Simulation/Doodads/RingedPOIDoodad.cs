using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Generators.Simulation;
using Garvetix.Modes.Career.Missions.Objectives;
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Simulation.Doodads
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType("RingedPOI")]
    [ReflectivePortableHashing(Explicit = true)]
    class RingedPOIDoodadRules : POIDoodadRules
    {
        [Serialize] public CircleRenderer RingCircle;
        [Serialize] public float DefaultScale;
        /// <summary>
        /// If true, the POI always occupies the same area of the screen independent
        /// of the camera's zoom. This is good for problems that you want to be able to
        /// click on but don't have any world value.
        /// If false, the POI acts as it's own object does, becoming larger as the player
        /// zooms in and smaller as the player zooms out.
        /// </summary>
        [Serialize(Optional = true)]
        public bool CameraRelativeThickness;
        /// <summary>
        /// This can be used to have the ring scale up to the size of a mission area that
        /// the player chooses after placing the POI.
        /// When set to a value, ignores DefaultScale and scales according to this many units of circumference
        /// per U of scale specified.
        /// When set to null, scales by DefaultScale.
        /// For example, if the value of this is 250, then when the player selects a scale of 20U, the ring will
        /// be 5000 U in circumference.
        /// </summary>
        [Serialize(Optional = true)]
        public float? DynamicUPerCircumference;

        [Serialize(Optional = true)]
        public Color MouseHoverColorFactor = Color.White;

        /// <summary>
        /// If greater than 0, the ring will appear in the minimap at this thickness
        /// </summary>
        [Serialize(Optional = true)]
        public float MinimapThickness;
        /// <summary>
        /// The amount of time it takes for the ring to become
        /// "hot" when the mouse hovers over it
        /// </summary>
        [Serialize(Optional = true)]
        public Time MouseHoverColorTweenTime;

        /// <summary>
        /// The amount of time it takes to fade the marker in once
        /// it's been discovered
        /// </summary>
        [Serialize(Optional = true)]
        public Time DiscoveredAlphaTweenTime;

        /// <summary>
        /// The POI will fade out in size when reaching a distance
        /// that takes the diameter beyond bounds of this range.
        /// </summary>
        [Serialize(Optional = true)]
        public Range<float> FadeOutSizeRange;

        [GenericConstructor]
        public RingedPOIDoodadRules(GenericSerialReader reader, ProgressTracker pt) : base(reader, pt) { }

        public override ISelectionState CreateSpawnerSelectionState(GameRoot game) {
            return new PlaceRingedPOIDoodadState(game, this);
        }

        protected override POIDoodad CreateDoodad(Vector2 loc, float scale, Parameters parameters, ObjectID id = default, ObjectID? autoRemoveWhenLandmarkDiscovered = null, List<ObjectiveTargetShip>? autoRemoveWhenShipsDestroyed = null, HashSet<ID<SimObjectSpawner>>? spawnTags = null)
        {
            return new RingedPOIDoodad(this, loc, scale, parameters, id, autoRemoveWhenLandmarkDiscovered, autoRemoveWhenShipsDestroyed, spawnTags);
        }
    }

    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType("RingedPOI")]
    partial class RingedPOIDoodad : POIDoodad, ITransformableSimObject, ISelectableSimObject
    {

        public RingedPOIDoodadRules Rules {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => (RingedPOIDoodadRules)base.Rules;
        }

        private RingRenderer? _ringRenderer;

        public RingedPOIDoodad(RingedPOIDoodadRules rules, Vector2 loc, float scale, POIDoodadRules.Parameters parameters, ObjectID id = default, ObjectID? autoRemoveWhenLandmarkDiscovered = null, 
            List<ObjectiveTargetShip>? autoRemoveWhenShipsDestroyed = null, HashSet<ID<SimObjectSpawner>>? spawnTags = null) 
            : base(rules, loc, parameters, id, autoRemoveWhenLandmarkDiscovered, autoRemoveWhenShipsDestroyed, spawnTags) {
            UniformScale = scale;
            CreateComponents();
        }

        [GenericConstructor]
        public RingedPOIDoodad(GenericSerialReader reader) : base(reader) {
            // Scale is read under the same path name that WriteTo writes it.
            UniformScale = reader.ReadFromPath<float>(nameof(Scale));
            CreateComponents();
        }

        [MemberNotNull(nameof(_ringRenderer))]
        void CreateComponents() {
            // Both constructors end here, so the renderer is always non-null once construction
            // finishes.
            _ringRenderer = new RingRenderer(this, Rules, Parameters);
            Components.Add(_ringRenderer);
        }

        public override void WriteTo(GenericSerialWriter writer)
        {
            base.WriteTo(writer);
            // Scale is stored separately from the base data, so it must mirror the read in the
            // serial constructor.
            writer.WriteToPath(nameof(Scale), UniformScale);
        }


        public partial class RingRenderer : SceneComponent, IMinimapDoodad, IDisposable
        {
            readonly RingedPOIDoodadRules _rules;

            SimRoot Sim => (SimRoot)RootNode;

            public Circle InnerCircle {
                get {
                    Vector2 wl = Node.WorldLocation;
                    // The ring is centred on the scaled radius; the inner edge sits half a
                    // thickness inside it. With scale 100 and thickness 10, the inner radius is
                    // 95.
                    return new Circle(ref wl, Node.WorldUniformScale - GetThickness(Sim.Camera.WorldUniformScale) / 2f);
                }
            }
            public Circle OuterCircle { get {
                Vector2 wl = Node.WorldLocation;
                // The outer edge sits half a thickness outside the radius, so with scale 100 and
                // thickness 10 the outer radius is 105.
                return new Circle(ref wl, Node.WorldUniformScale + GetThickness(Sim.Camera.WorldUniformScale) / 2f);
            } }

            private readonly CircleRenderer _cr, _minimapCR;

            public RingRenderer(RingedPOIDoodad? poi, RingedPOIDoodadRules rules, POIDoodadRules.Parameters parameters)
            {
                _rules = rules ?? throw new ArgumentNullException(nameof(rules));
                // Showing only in fog moves the ring into bucket -1009 instead of -1030; the
                // change handler below must keep the same pair of values.
                RenderBucket = (parameters?.ShowOnlyInFog ?? false) ? -1009 : -1030;
                RenderLayer = 4;
                // A live POI decides visibility from its own undiscovered state; parameters are
                // used only when no POI is passed.
                RenderingEnabled = !(poi?.IsUndiscovered ?? parameters?.Undiscovered == true);
                _cr = new CircleRenderer(rules.RingCircle);
                _minimapCR = new CircleRenderer(rules.RingCircle);
                if (parameters != null) {
                    // Subscribed weakly so the parameters object does not keep this renderer
                    // alive.
                    WeakEventHandler.Subscribe<POIDoodadRules.Parameters, EventArgs>(parameters, "ShowOnlyInFogChanged", (_, _) => {
                        RenderBucket = parameters.ShowOnlyInFog ? -1009 : -1030;
                    }, false);
                }
                if (poi != null) {
                    // On discovery the fade-in restarts from zero, and the ring joins the minimap
                    // only when MinimapThickness is positive.
                    poi.Discovered += (_, _) => {
                        RenderingEnabled = true;
                        _discoveredT = 0;
                        if (_rules.MinimapThickness > 0) {
                            Sim.Doodads.AddMinimapDoodad(this);
                        }
                    };

                    // Undiscovering mirrors discovery, so minimap registration stays balanced with
                    // the add above.
                    poi.Undiscovered += (_, _) => {
                        RenderingEnabled = false;
                        if(_rules.MinimapThickness > 0) {
                            Sim.Doodads.RemoveMinimapDoodad(this);
                        }
                    };
                }
            }

            public void Dispose()
            {
                _cr.Dispose();
                _minimapCR.Dispose();
            }

            void IMinimapDoodad.DrawOnMinimap(float pixelScale, Color colorScale, RotRect minimapWorldBounds) {
                if (minimapWorldBounds.IntersectsWith(OuterCircle)) {
                    // The last argument scales ring thickness to the minimap; with
                    // MinimapThickness 4 and ring thickness 2 it draws at twice the normal
                    // thickness.
                    Draw(Node.WorldLocation, Node.WorldUniformScale, pixelScale, colorScale, _rules.MinimapThickness / _rules.RingCircle.Thickness, true);
                }
            }

            float _mouseHoverT = 0;
            float _discoveredT = 0;

            protected override void OnComponentActivated() {
                // Registration is tied to RenderingEnabled so that activate and deactivate add and
                // remove the same registration.
                if (_rules.MinimapThickness > 0 && RenderingEnabled) {
                    Sim.Doodads.AddMinimapDoodad(this);
                }
                // Cached render bounds must be recomputed whenever the node moves or scales, so
                // the handler is hooked here and unhooked on deactivation.
                Node.WorldTransformChanged += OnWorldTransformChanged;
                SetNeedsReBound();
            }

            protected override void OnComponentDeactivated() {
                // Uses the same condition as activation so removal matches an earlier add.
                if (_rules.MinimapThickness > 0 && RenderingEnabled) {
                    Sim.Doodads.RemoveMinimapDoodad(this);
                }
                Node.WorldTransformChanged -= OnWorldTransformChanged;
            }

            protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
            {
                Draw(Node.WorldLocation, Node.WorldUniformScale, camera.Node.WorldUniformScale, Color.White, 1f, false);
            }

            protected override Rect? GetRenderBounds(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
            {
                // Bounds use the outer circle so that the whole drawn band stays inside them.
                return OuterCircle.BoundingRect;
            }

            private void OnWorldTransformChanged(object? sender, EventArgs e) {
                SetNeedsReBound();
            }

            /// <summary>
            /// Draws the ring of radius <paramref name="scale"/> around <paramref name="worldLoc"/>
            /// for a camera of scale <paramref name="camScale"/> (on the minimap, its pixel scale),
            /// its thickness times <paramref name="thicknessFactor"/>. In the world it fades in after
            /// discovery, warms toward the hover colour under the mouse, and fades out as its
            /// on-screen diameter leaves <see cref="RingedPOIDoodadRules.FadeOutSizeRange"/>.
            /// </summary>
            public void Draw(Vector2 worldLoc, float scale, float camScale, Color colorFactor, float thicknessFactor, bool isMinimap)
            {
                var cr = isMinimap ? _minimapCR : _cr;
                // On the minimap the thickness is always in pixels.
                float thickness = (isMinimap ? _rules.RingCircle.Thickness * camScale : GetThickness(camScale)) * thicknessFactor;
                Color color = colorFactor;

                if (!isMinimap)
                {
                    float dt = (float)App.Clock.DeltaTime;
                    _discoveredT = _rules.DiscoveredAlphaTweenTime > Time.Zero
                        ? Mathx.Min(_discoveredT + dt / (float)_rules.DiscoveredAlphaTweenTime, 1f) : 1f;
                    bool hovered = RootNode is SimRoot sim && new Circle(worldLoc, scale + thickness / 2).Contains(sim.WorldMouseLoc)
                        && !new Circle(worldLoc, scale - thickness / 2).Contains(sim.WorldMouseLoc);
                    float hoverStep = _rules.MouseHoverColorTweenTime > Time.Zero ? dt / (float)_rules.MouseHoverColorTweenTime : 1f;
                    _mouseHoverT = Mathx.Clamp(_mouseHoverT + (hovered ? hoverStep : -hoverStep), 0f, 1f);

                    color *= Color.Lerp(Color.White, _rules.MouseHoverColorFactor, _mouseHoverT);
                    float alpha = _discoveredT;
                    if (_rules.FadeOutSizeRange.Max > 0)
                    {
                        float screenDiameter = 2 * scale / camScale;
                        if (screenDiameter < _rules.FadeOutSizeRange.Min)
                            alpha *= screenDiameter / _rules.FadeOutSizeRange.Min;
                        else if (screenDiameter > _rules.FadeOutSizeRange.Max)
                            alpha *= _rules.FadeOutSizeRange.Max / screenDiameter;
                    }
                    color *= new Color(1f, 1f, 1f, alpha);
                }

                cr.Thickness = thickness;
                cr.InnerRadius = scale - thickness / 2;
                // The texture repeats once per thickness-sized tile around the ring.
                Rect uv = _rules.RingCircle.UVRect;
                uv.Width = Mathx.Ceiling(uv.Width * 2f * MathF.PI * scale / thickness);
                cr.UVRect = uv;
                cr.Draw(App.Graphics, worldLoc, color);
            }

            /// <summary>
            /// With camera-relative thickness the world thickness grows with camera scale, so the
            /// ring keeps a steady on-screen width. With thickness 2 and camera scale 3, the result
            /// is 6.
            /// </summary>
            private float GetThickness(float camScale) {
                if (!_rules.CameraRelativeThickness) {
                    return _rules.RingCircle.Thickness;
                }
                return _rules.RingCircle.Thickness * camScale;
            }
        }
        /// <summary>
        /// The scale is used as the rectangle's width and height, not its radius.
        /// </summary>
        public Rect BoundingRect => new RotRect(Location, UniformScale, UniformScale, Direction.Zero).BoundingRect;
        RotRect ISelectableSimObject.SelectionRect => _ringRenderer.OuterCircle.BoundingRect;
        bool ISelectableSimObject.IntersectsWith(RotRect rr) {
            // A POI with a HUD icon is selectable at its centre even before it is discovered.
            if (Rules.HudIcon != null && rr.Contains(Location))
                return true;
            if (IsUndiscovered)
                return false;
            // Selection hits only the band: the rectangle must touch the outer circle and not lie
            // wholly inside the inner one.
            return _ringRenderer.OuterCircle.IntersectsWith(rr) 
                && !_ringRenderer.InnerCircle.Contains(rr);
        }


        bool ITransformableSimObject.CanScale => true;
        bool ITransformableSimObject.SetLocalTransform(Vector2 localCenter, Direction localRot, float localScale) {
            Location = localCenter;
            // Rotation is ignored; only location and uniform scale are applied.
            UniformScale = localScale;
            return true;
        }
        protected override Circle GetDiscoveryArea() {
            Vector2 wl = WorldLocation;
            // The discovery area is the full disc out to the ring's radius, not counting
            // thickness.
            return new Circle(ref wl, WorldUniformScale);
        }

        Direction ITransformableSimObject.WorldRotation => WorldRotation;

        protected override void DrawGhost(Vector2 worldCenter, Direction worldRot, float worldScale, Color color) =>
            _ringRenderer.Draw(worldCenter, worldScale, Sim.Camera.WorldUniformScale, color, 1f, false);
    }
}
