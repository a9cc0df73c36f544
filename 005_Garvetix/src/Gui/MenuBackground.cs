/*
 * Draws a moving space background inside a widget by rendering a scene of its own. The public
 * constructor builds a background renderer with a random seed, an optional planet and a camera,
 * and connects a viewport to this widget. Clone makes another widget that shares the same
 * renderer, scene and camera but has its own viewport. Each instance steps the scene and moves the
 * shared camera in its own OnBeforeDraw.
 */
using System;
using Garvetix.Backgrounds;
using Garvetix.Input;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Scene;
using Halfling.Input;
using Halfling.Scene2D;
using static Halfling.App;

namespace Garvetix.Gui
{
	internal partial class MenuBackground : Widget, IDisposable
	{
		readonly BackgroundRenderer _bgRenderer;
		readonly BackgroundPlanetObject _planet;
		readonly SceneRoot _scene;
		readonly SceneCamera _cam;
		/// <summary>
		/// Picked once at random; clones copy it, so they drift the same way.
		/// </summary>
		readonly Direction _direction = Rand.Direction();
		/// <summary>
		/// Kept per instance, so a clone also skips moving on its own first frame.
		/// </summary>
		bool _isFirstFrame = true;

		public bool MovingBackground { get; set; } = true;

		public MenuBackground(BackgroundStyleRules style, Vector2 lensSize, BackgroundPlanetObjectInfo planet = null)
		{
			if(style == null) throw new ArgumentNullException(nameof(style));

			AnchorRect = AnchorPresets.Fill;

			// Every new background gets a random seed, so each menu looks different.
			_bgRenderer = new BackgroundRenderer(null, style, Rand.UInt64(), -60);
			_bgRenderer.EnableBackgroundRecentering = false;

			if(planet != null)
			{
				// The planet is placed at the scene origin.
				_planet = new BackgroundPlanetObject(App.Clock, Vector2.Zero, planet);
				_bgRenderer.AddBackgroundObject(_planet);
			}

			_scene = new SceneRoot("MenuBackground");
			_scene.Components.Add(_bgRenderer);

			var camNode = new SceneNode
			{
				Parent = _scene,
				Components =
				{
					(_cam = new SceneCamera()),
				}
			};
			_cam.LensSize = lensSize;

			var viewport = new SceneViewport(null, _cam)
			{
				AspectMode = AspectMode.Extend,
				ClearColor = null,
				ClearDepth = null,
				ClearStencil = null,
			};

			var controller = new WidgetSceneViewportController(viewport, this);

			Components.Add(controller);

			BeforeFrameDraw += OnBeforeDraw;
		}

		/// <summary>
		/// Shares the renderer, planet, scene and camera of cloneFrom; only the viewport and
		/// controller are new.
		/// </summary>
		MenuBackground(MenuBackground cloneFrom)
		{
			if(cloneFrom == null) throw new ArgumentNullException(nameof(cloneFrom));

			AnchorRect = AnchorPresets.Fill;
			MovingBackground = cloneFrom.MovingBackground;

			_bgRenderer = cloneFrom._bgRenderer;
			_planet = cloneFrom._planet;
			_scene = cloneFrom._scene;
			_cam = cloneFrom._cam;

			_direction = cloneFrom._direction;

			var viewport = new SceneViewport(null, _cam)
			{
				AspectMode = AspectMode.Extend,
				ClearColor = null,
				ClearDepth = null,
				ClearStencil = null,
			};

			var controller = new WidgetSceneViewportController(viewport, this);

			Components.Add(controller);

			BeforeFrameDraw += OnBeforeDraw;
		}

		/// <summary>
		/// Disposes the renderer and planet, which a clone shares with the widget it was copied
		/// from.
		/// </summary>
		public void Dispose()
		{
			_bgRenderer.Dispose();
			_planet?.Dispose();
		}

		public MenuBackground Clone() => new MenuBackground(this);

		/// <summary>
		/// Steps the scene and, while the settings animate backgrounds, drifts the camera along the
		/// background's direction, 700 units a second. The first frame does not move: its elapsed
		/// time may hold the whole wait before the menu showed.
		/// </summary>
		void OnBeforeDraw(object sender, EventArgs e)
		{
			_scene.Update();
			if(MovingBackground && Settings.AnimateBackgrounds && !_isFirstFrame)
				_cam.Node.Location += Vector2.FromAngle(_direction) * 700 * (float)App.Clock.DeltaTime;
			_isFirstFrame = false;
		}
	}
}
