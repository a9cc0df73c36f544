/*
 * Widget that fills its parent with a background scene rendered through its own scene root and
 * camera. Before each frame it updates the scene and, unless MovingBackground is off, slides the
 * camera in a direction chosen at random once per instance. An optional planet is kept tied to the
 * camera through the renderer's parallax. Dispose releases only the background renderer.
 */
using Garvetix.Backgrounds;
using Garvetix.Menus;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Scene;
using Halfling.Scene2D;
using System;

namespace Garvetix.Menus
{
    class MenuBackground : Widget, IDisposable
    {
        private readonly BackgroundRenderer _bgRenderer;
        private readonly BackgroundPlanetObject _planet;
        private readonly SceneRoot _scene;
        private readonly SceneCamera _cam;
        public bool MovingBackground { get; set; } = true;
        /// <summary>
        /// Fixed for the lifetime of this instance, so the scroll never changes direction.
        /// </summary>
        private readonly Direction _direction = App.Rand.Direction();

        public MenuBackground(
            BackgroundStyleRules style, 
            Vector2D lensSize, 
            BackgroundPlanetObjectInfo planet = null)
        {
            if (style == null) throw new ArgumentNullException(nameof(style));
            AnchorRect = AnchorPresets.Fill;
            _bgRenderer = new BackgroundRenderer(null, style, App.Rand.UInt64(), -50);
            // Recentering is turned off here, so the camera can move freely as it scrolls.
            _bgRenderer.EnableBackgroundRecentering = false;
            if (planet != null)
            {
                _planet = new BackgroundPlanetObject(App.Clock, Vector2D.Zero, planet);
                _bgRenderer.AddBackgroundObject(_planet);
            }

            _scene = new SceneRoot("unnamed root", 0.016666f);
            _scene.Components.Add(_bgRenderer);

            var camNode = new SceneNode("unnamed node");
            camNode.Parent = _scene;
            camNode.Components.Add(_cam = new SceneCamera());
            _cam.LensSize = lensSize;
            var viewport = new SceneViewport(null, _cam)
            {
                AspectMode = AspectMode.AdjustHorizontal,
                ClearColor = null,
                ClearDepth = null,
                ClearStencil = null,
            };
            // Connects the viewport to this widget so the scene draws within the widget's bounds.
            var controller = new WidgetSceneViewportController(viewport, this);
            Components.Add(controller);
            BeforeFrameDraw += OnBeforeDraw;
        }

        public void Dispose()
        {
            _bgRenderer.Dispose();
        }

        private void OnBeforeDraw(object sender, EventArgs e)
        {
            _scene.Update();
            if (MovingBackground)
            {
                // Moves 700 units per second along the chosen direction, scaled by frame time; at
                // 0.5 s per frame the camera advances 350 units.
                _cam.Node.Location += Vector2D.FromAngle(_direction) * 700 * (float)App.Clock.DeltaTime;
                if (_planet != null)
                {
                    // Puts the planet at the camera position divided by the parallax factor. With
                    // parallax 2 and the camera at (1400, 0), the planet sits at (700, 0).
                    _planet.Center = _cam.Node.Location / _bgRenderer.Rules.CameraFollowParallax;
                }
            }
        }
    }
}
