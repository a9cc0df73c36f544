/*
 * Sets up and drives the drawing of a sim around what the local player can see. The constructor
 * picks a background style and seed, registers the background, shroud, grid, ship-stage renderers
 * and render hooks as sim components, and subscribes to the sim's draw and culling events. Before
 * each scene draw, PreSceneRender sizes and clears the stencil and roof-decal targets, draws the
 * player's sight circles into a sight mask, and binds all three as shader textures. A render hook
 * copies the back buffer into a captured-background target, and the culler ties object visibility
 * to sight. A light-source list answers nearest-light direction queries.
 */
using System;
using Garvetix.Backgrounds;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Random;
using Halfling.Scene2D;
using Garvetix.Game;
using Garvetix.GalaxyMap;
using Halfling.Collections;
using Garvetix.Data;
using Halfling.Developer;
using Halfling.Developer.Editing;
using Halfling.Pooling;
using System.Collections.Generic;
using Garvetix.Simulation.Doodads;

namespace Garvetix.Simulation
{
    internal class SimRenderManager
    {
        /// <summary>
        /// Render targets come in pairs, one for the main view and one for the miniview, and the
        /// properties below choose between them by IsRenderingMiniview. Each stays null until the
        /// first PreSceneRender or background capture creates it at viewport size.
        /// </summary>
        private RenderTarget _sightMask;
        private RenderTarget _miniviewSightMask;
        private RenderTarget _stencilTarget;
        private RenderTarget _miniviewStencilTarget;
        private RenderTarget _roofDecalsTarget;
        private RenderTarget _miniviewRoofDecalsTarget;
        private RenderTarget _capturedBackground;
        private RenderTarget _miniviewCapturedBackground;
        /// <summary>
        /// The inner renderer draws a solid disc and the outer one draws a ring fading from white
        /// to zero. Max blending lets overlapping circles merge without darkening each other.
        /// </summary>
        private CircleRenderer _innerSightCircleRenderer;
        private CircleRenderer _outerSightCircleRenderer;
        /// <summary>
        /// This list never holds the same source twice, because AddLightSource checks for it first.
        /// </summary>
        private readonly List<ILightSource> _lightSources = new();

        public SimRoot Sim { get; }
        public GameRoot? Game => Sim.Game;
        public SimRules Rules => Sim.Rules;

        [Editable] public BackgroundRenderer Background { get; private set; }
        [Editable] public ShroudRenderer Shroud { get; }
        [Editable] public GridRenderer Grid { get; }
        public ShipStageRenderer ShipLowestStage { get; }
        public ShipStageRenderer ShipLowerStage { get; }
        public ShipStageRenderer ShipUpperStage { get; }
        public ShipStageRenderer ShipIndicatorsStage { get; }
        public RenderHook UnderlayHook { get; }
        public RenderHook OverlayHook { get; }

        /// <summary>
        /// IsRenderingMiniview must hold the same value from PreSceneRender through the scene draw,
        /// or shaders sample the other view's target.
        /// </summary>
        [Editable] public RenderTarget SightMask => IsRenderingMiniview ? _miniviewSightMask : _sightMask;
        [Editable] public RenderTarget StencilTarget => IsRenderingMiniview ? _miniviewStencilTarget : _stencilTarget;
        [Editable] public RenderTarget RoofDecalsTarget => IsRenderingMiniview ? _miniviewRoofDecalsTarget : _roofDecalsTarget;
        [Editable] public RenderTarget CapturedBackground => IsRenderingMiniview ? _miniviewCapturedBackground : _capturedBackground;

        /// <summary>
        /// The targets of the lit passes (normals, diffuse colour) and of the light drawing. This
        /// renderer draws no separate lighting pass, so it keeps none of them: the lit particle,
        /// crew and nugget renderers then draw their main pass only.
        /// </summary>
        public RenderTarget? NormalsTarget => null;
        public RenderTarget? DiffuseTarget => null;
        public RenderTarget? LightBuffer => null;

        /// <summary>
        /// Roofs are shown when there is no Game or when the ship GUI is not showing interiors.
        /// </summary>
        public bool ShowRoofs => !(Game?.Gui.ShipGui.IsShowingShipInteriors ?? false);
        public bool? ForceShowRoofs { get; set; }
        public bool IsRenderingMiniview { get; set; }

        public SimRenderManager(SimRoot sim, BackgroundKey? backgroundKey, GalaxyMap.MapNode mapNode)
        {
            if (sim == null) throw new ArgumentNullException(nameof(sim));

            Sim = sim;
            // With InnerRadius 0 the Thickness set in DrawSightCircles becomes the disc's radius.
            _innerSightCircleRenderer = new CircleRenderer()
            {
                QuadCount = 256,
                TargetBlendMode = TargetBlendMode.Max,
                VertexColor = Color.White,
                InnerRadius = 0.0f,
            };
            // The ring's Thickness starts at the edge size from the rules, and DrawSightCircles
            // resets both it and InnerRadius for each circle.
            _outerSightCircleRenderer = new CircleRenderer()
            {
                QuadCount = 256,
                TargetBlendMode = TargetBlendMode.Max,
                InnerVertexColor = Color.White,
                OuterVertexColor = Color.Zero,
                Thickness = GameApp.Rules.Game.Backgrounds.SightMaskEdgeSize,
            };

            BackgroundStyleRules background;
            ulong seed;

            // Without a key, a fresh random seed both picks the style from InGameStyles and seeds
            // the background, so the same seed always yields the same choice.
            if (backgroundKey == null)
            {
                seed = App.Rand.UInt64();
                background = new FastRand(seed).SelectElement(GameApp.Rules.Game.Backgrounds.InGameStyles);
            }
            else
            {
                // With a key whose style ID is not found, the fallback choice still uses the key's
                // seed. A map node supplies its cell's and attached planet's style lists, and
                // otherwise InGameStyles is used.
                background = GameApp.Rules.Game.Backgrounds.GetStyleByID(backgroundKey.Value.Style);
                if (background == null)
                {
                    if (mapNode != null)
                    {
                        // The second entry is null when the node's attached object is not a
                        // MapPlanetObject, and it is passed on as is.
                        var styles = BackgroundStylePriority.GetHighestPriorityStyles(new[]
                        {
                            mapNode.Cell.Style.SimBackgroundStyles,
                            (mapNode.AttachedObject as MapPlanetObject)?.Style.SimBackgroundStyles,
                        });
                        background = GameApp.Rules.Game.Backgrounds.GetStyleByID(new FastRand(backgroundKey.Value.Seed).SelectElement(styles));
                    }
                    else
                    {
                        background = new FastRand(backgroundKey.Value.Seed).SelectElement(GameApp.Rules.Game.Backgrounds.InGameStyles);
                    }
                }

                // A key's seed seeds the background even when its style had to be replaced.
                seed = backgroundKey.Value.Seed;
            }

            // Assigning inside the Add call sets the property before the component is registered.
            // SetBackground later reuses the same -60 argument.
            sim.Components.Add(Background = new BackgroundRenderer(sim, background, seed, -60));
            sim.Components.Add(Shroud = new ShroudRenderer(sim));
            sim.Components.Add(Grid = new GridRenderer(sim, Rules.Grid, -50));
            sim.Components.Add(ShipLowestStage = new ShipStageRenderer(sim, ShipRenderStage.Lowest));
            sim.Components.Add(ShipLowerStage = new ShipStageRenderer(sim, ShipRenderStage.Lower));
            sim.Components.Add(ShipUpperStage = new ShipStageRenderer(sim, ShipRenderStage.Upper));
            sim.Components.Add(ShipIndicatorsStage = new ShipStageRenderer(sim, ShipRenderStage.Indicators));
            sim.Components.Add(UnderlayHook = new RenderHook(-30, 4));
            sim.Components.Add(OverlayHook = new RenderHook(80, 5));

            // No field keeps this hook, so the sim's component list and the AfterDraw subscription
            // are its only references here.
            var backgroundCaptureHook = new RenderHook(-20, 0);
            sim.Components.Add(backgroundCaptureHook);
            backgroundCaptureHook.AfterDraw += OnCaptureBackground;

            sim.BeforeDraw += OnBeforeDraw;
            sim.CustomRenderCuller += OnCullOutOfSight;
        }

        /// <summary>
        /// Releases every target and both circle renderers, setting each field to null so a second
        /// call's null-conditional calls skip them. Background is disposed directly.
        /// </summary>
        public void Dispose()
        {
            _sightMask?.Dispose();
            _sightMask = null;
            _miniviewSightMask?.Dispose();
            _miniviewSightMask = null;
            _stencilTarget?.Dispose();
            _stencilTarget = null;
            _miniviewStencilTarget?.Dispose();
            _miniviewStencilTarget = null;
            _roofDecalsTarget?.Dispose();
            _roofDecalsTarget = null;
            _miniviewRoofDecalsTarget?.Dispose();
            _miniviewRoofDecalsTarget = null;
            _capturedBackground?.Dispose();
            _capturedBackground = null;
            _miniviewCapturedBackground?.Dispose();
            _miniviewCapturedBackground = null;
            _innerSightCircleRenderer?.Dispose();
            _innerSightCircleRenderer = null;
            _outerSightCircleRenderer?.Dispose();
            _outerSightCircleRenderer = null;
            Background.Dispose();
        }

        /// <summary>
        /// Lights the sim with <paramref name="source"/> (a planet that shines, while it is in the
        /// scene).
        /// </summary>
        public void AddLightSource(ILightSource source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            // Adding a source that is already present is ignored.
            if (!_lightSources.Contains(source))
                _lightSources.Add(source);
        }

        /// <summary>
        /// Removing a source that is not in the list does nothing.
        /// </summary>
        public void RemoveLightSource(ILightSource source) => _lightSources.Remove(source);

        /// <summary>
        /// The unit vector from <paramref name="loc"/> (x, y in the world, z the depth below the
        /// sim plane) toward the nearest light source; straight out of the plane (0, 0, 1) when
        /// the sim has no light source.
        /// </summary>
        public Vector3 GetLightNormal(Vector3 loc)
        {
            // A linear scan with a strict less-than keeps the first of equally near sources. For
            // example, loc (0,0,0) and a source at (3,0,4) give distSq 25 and the normal
            // (0.6,0,0.8).
            ILightSource? nearest = null;
            float nearestDistSq = float.PositiveInfinity;
            foreach (var source in _lightSources)
            {
                float distSq = (source.LightSource - loc).LengthSquared;
                if (distSq < nearestDistSq)
                {
                    nearest = source;
                    nearestDistSq = distSq;
                }
            }

            // A source at exactly loc falls back to (0,0,1), since a zero vector has no direction
            // to normalize.
            if (nearest == null || nearestDistSq == 0)
                return new Vector3(0, 0, 1);
            return (nearest.LightSource - loc).Normalize();
        }

        /// <summary>
        /// <see cref="GetLightNormal(Vector3)"/> for a point <paramref name="loc"/> of the sim plane;
        /// with <paramref name="flattenDepth"/> the sources' depths are ignored, so the normal lies
        /// in the plane (the light falls from the side, as on crew and nuggets).
        /// </summary>
        public Vector3 GetLightNormal(Vector2 loc, bool flattenDepth)
        {
            // Without flattening, the point is treated as lying on the plane, at depth 0.
            if (!flattenDepth)
                return GetLightNormal(new Vector3(loc, 0));

            ILightSource? nearest = null;
            float nearestDistSq = float.PositiveInfinity;
            foreach (var source in _lightSources)
            {
                // Only the XY parts are compared. For example, loc (1,1) and a source at XY (4,5)
                // give distSq 25 and the normal (0.6,0.8,0). A source straight above or below loc
                // has distSq 0 and yields (0,0,1).
                float distSq = (source.LightSource.XY - loc).LengthSquared;
                if (distSq < nearestDistSq)
                {
                    nearest = source;
                    nearestDistSq = distSq;
                }
            }

            if (nearest == null || nearestDistSq == 0)
                return new Vector3(0, 0, 1);
            return new Vector3((nearest.LightSource.XY - loc).Normalize(), 0);
        }

        /// <summary>
        /// Replaces the background component by disposing it, removing it and adding a new one. A
        /// null seed draws a fresh random one, so the look is not reproducible.
        /// </summary>
        public void SetBackground(BackgroundStyleRules style, ulong? seed)
        {
            Background.Dispose();
            Sim.Components.Remove(Background);
            Sim.Components.Add(Background = new BackgroundRenderer(Sim, style, seed ?? App.Rand.UInt64(), -60));
        }

        public void PreSceneRender(SceneViewport viewport)
        {
            // Targets are updated or created to the current viewport. The sight mask uses
            // SightMaskScale and the others use full scale.
            if (IsRenderingMiniview)
            {
                App.Graphics.UpdateOrCreateFullViewportRenderTarget(ref _miniviewSightMask, GameApp.Rules.Game.Backgrounds.SightMaskScale, false, 1);
                App.Graphics.UpdateOrCreateFullViewportRenderTarget(ref _miniviewStencilTarget, 1.0f, false, 1);
                App.Graphics.UpdateOrCreateFullViewportRenderTarget(ref _miniviewRoofDecalsTarget, 1.0f, false, 1);
            }
            else
            {
                App.Graphics.UpdateOrCreateFullViewportRenderTarget(ref _sightMask, GameApp.Rules.Game.Backgrounds.SightMaskScale, false, 1);
                App.Graphics.UpdateOrCreateFullViewportRenderTarget(ref _stencilTarget, 1.0f, false, 1);
                App.Graphics.UpdateOrCreateFullViewportRenderTarget(ref _roofDecalsTarget, 1.0f, false, 1);
            }

            // The sight mask is sampled linearly so its feathered edges blend. Stencil and roof
            // decals use nearest sampling so their values are not mixed between pixels.
            SightMask.SampleMode = TextureSampleMode.Linear;
            StencilTarget.SampleMode = TextureSampleMode.Nearest;
            RoofDecalsTarget.SampleMode = TextureSampleMode.Nearest;

            // The textures are unbound before clearing, so a target is not still a shader input
            // while it is written. A null viewport clears the whole target.
            using (App.Graphics.PushViewport(null))
            {
                App.Graphics.SetTexture(ShaderConstantIDs.StencilTarget, null);
                App.Graphics.SetTexture(ShaderConstantIDs.RoofDecalsTarget, null);

                using (App.Graphics.PushRenderTarget(StencilTarget))
                {
                    App.Graphics.Clear(Color.Zero, 1.0f, 0);
                }

                using (App.Graphics.PushRenderTarget(RoofDecalsTarget))
                {
                    App.Graphics.Clear(Color.Zero, 1.0f, 0);
                }
            }

            // Unbound for the same reason before drawing into the sight mask.
            App.Graphics.SetTexture(ShaderConstantIDs.SightTarget, null);

            using (App.Graphics.PushRenderTarget(SightMask))
            using (App.Graphics.PushViewport(null))
            {
                // The rules' edge size is multiplied by the camera's world uniform scale before it
                // reaches the circle renderers.
                DrawSightCircles(viewport.GetWorldViewRect(), GameApp.Rules.Game.Backgrounds.SightMaskEdgeSize * viewport.Camera.Node.WorldUniformScale);
            }

            // Bound only after drawing, so the rest of the scene samples this frame's mask,
            // stencil and decals along with the camera scale.
            App.Graphics.SetTexture(ShaderConstantIDs.SightTarget, SightMask);
            App.Graphics.SetTexture(ShaderConstantIDs.StencilTarget, StencilTarget);
            App.Graphics.SetTexture(ShaderConstantIDs.RoofDecalsTarget, RoofDecalsTarget);
            App.Graphics.SetFloat(ShaderConstantIDs.CamScale, Sim.Camera.UniformScale);
        }

        /// <summary>
        /// Draws the local player's sight into the current render target and switches the shroud on
        /// or off as a side effect.
        /// </summary>
        public void DrawSightCircles(RotRect worldViewRect, float sightMaskEdgeSize)
        {
            var circles = Sim.Ships.GetSightCirclesForLocalPlayer();

            using var worldSightCircles = TempList<Circle>.Alloc();
            for (var i = 0; i < circles.Count; i++)
            {
                var (circle, ship) = circles[i];
                // A circle that belongs to a ship is converted from physics space to world space,
                // and a circle with no ship is taken as already in world space.
                worldSightCircles.Add(new Circle((ship?.Physics.ConvertWorldPointFromPhysics(circle.Center) ?? circle.Center), circle.Radius));
            }

            var showShroud = false;
            for (var i = 0; i < worldSightCircles.Count; i++)
            {
                // If a single circle contains the whole view rectangle, everything on screen is in
                // sight.
                if (worldSightCircles[i].Contains(worldViewRect))
                {
                    showShroud = true;
                    break;
                }
            }

            // When one circle covers the view, showShroud is true and the shroud component is
            // deactivated. Otherwise it stays active.
            Shroud.SelfActive = !showShroud;

            if (showShroud)
            {
                // Full sight needs no circles, so the whole mask is cleared to white.
                App.Graphics.Clear(Color.White, 1.0f, 0);
            }
            else
            {
                App.Graphics.Clear(Color.Zero, 1.0f, 0);

                foreach (var circle in worldSightCircles)
                {
                    var c = circle;
                    // Circles that do not touch the view are skipped, because they would add
                    // nothing to the mask.
                    if (!worldViewRect.IntersectsWith(c))
                    {
                        continue;
                    }

                    // For example, radius 500 and edge size 40 give a solid disc out to 460 and a
                    // ring fading from 460 to 500.
                    var innerThickness = circle.Radius - sightMaskEdgeSize;

                    _innerSightCircleRenderer.Thickness = innerThickness;
                    _innerSightCircleRenderer.Draw(App.Graphics, circle.Center, Color.White);
                    _outerSightCircleRenderer.InnerRadius = innerThickness;
                    _outerSightCircleRenderer.Thickness = sightMaskEdgeSize;
                    _outerSightCircleRenderer.Draw(App.Graphics, circle.Center, Color.White);
                }
            }
        }

        private void OnBeforeDraw(object sender, DrawEventArgs e)
        {
            PreSceneRender(e.Viewport);
        }

        private void OnCaptureBackground(object sender, DrawEventArgs e)
        {
            // Resizing happens here because the first capture may come before any target exists.
            if (IsRenderingMiniview)
            {
                App.Graphics.UpdateOrCreateFullViewportRenderTarget(ref _miniviewCapturedBackground, 1.0f, false, 1);
            }
            else
            {
                App.Graphics.UpdateOrCreateFullViewportRenderTarget(ref _capturedBackground, 1.0f, false, 1);
            }
            CapturedBackground.SampleMode = TextureSampleMode.Nearest;
            // The copy covers the active viewport rectangle, or the whole current viewport size
            // from the origin when none is set, and lands at the target's origin.
            var backBufferContentRect = App.Graphics.Viewport ?? new IntRect(IntVector2.Zero, App.Graphics.CurrentViewportSize);
            App.Graphics.CopyBackBufferTo(CapturedBackground, backBufferContentRect, IntVector2.Zero);
        }

        /// <summary>
        /// Returns true for objects without bounds and for buckets at or above 70 or at or below
        /// -20. For other buckets the result is whether the bounds meet the local player's sight
        /// circles. For example, bucket 0 outside every circle gives false.
        /// </summary>
        private bool OnCullOutOfSight(IRenderableSceneObject obj, Rect? bounds)
        {
            return bounds == null ||
                   obj.RenderBucket >= 70 ||
                   obj.RenderBucket <= -20 ||
                   Sim.Ships.LocalPlayerSightCirclesIntersectWith(bounds.Value);
        }
    }
}
