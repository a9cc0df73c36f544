using System;
using System.Collections.Generic;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;

namespace Garvetix.Backgrounds;

/// <summary>
/// Draws a scene's background: a style (<see cref="Key"/> names it with its seed) and the far
/// objects added to it, such as the planets of the map node a sim belongs to.
/// <para>
/// The background lies far behind the scene: with <see cref="EnableBackgroundRecentering"/> its
/// frame follows the camera of the scene, so the background stays on screen wherever the camera
/// goes; without it (menu backdrops, the editor) it stays around the world origin and the camera
/// moves over it. It is dimmed by the scene's <see cref="IBackgroundScene.BackgroundDimOpacity"/>.
/// </para>
/// </summary>
internal class BackgroundRenderer : SceneComponent, IDisposable
{
	private readonly IBackgroundScene? _scene;
	private readonly List<BackgroundPlanetObject> _objects = new();

	public BackgroundStyleRules Style { get; }

	public BackgroundKey Key { get; }

	public bool EnableBackgroundRecentering { get; set; } = true;

	/// <param name="scene">The scene drawn over the background; null for a backdrop that belongs
	/// to no such scene (it is then never dimmed).</param>
	public BackgroundRenderer(IBackgroundScene? scene, BackgroundStyleRules style, ulong seed, int renderBucket = -60)
	{
		Style = style ?? throw new ArgumentNullException(nameof(style));
		_scene = scene;
		Key = new BackgroundKey(style.ID, seed);
		RenderBucket = renderBucket;
	}

	/// <summary>
	/// Draws <paramref name="obj"/> in the background, until the renderer is disposed (which
	/// disposes it).
	/// </summary>
	public void AddBackgroundObject(BackgroundPlanetObject obj)
	{
		if (obj == null) throw new ArgumentNullException(nameof(obj));
		_objects.Add(obj);
	}

	protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
	{
		if (_objects.Count == 0)
			return;

		float dim = _scene?.BackgroundDimOpacity ?? 0;
		var colorScale = Color.Lerp(Color.White, Color.Black, dim);

		SceneNode? frame = EnableBackgroundRecentering ? _scene?.CameraNode ?? camera.Node : null;
		if (frame == null)
		{
			foreach (var obj in _objects)
				obj.Draw(colorScale);
			return;
		}

		using (App.Graphics.PushTransformMultiply(Matrix.Translation(frame.WorldLocation)))
		{
			foreach (var obj in _objects)
				obj.Draw(colorScale);
		}
	}

	public void Dispose()
	{
		foreach (var obj in _objects)
			obj.Dispose();
		_objects.Clear();
	}
}
