using System;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;

namespace Garvetix.Backgrounds;

/// <summary>
/// Hides what lies outside the local player's sight: it multiplies what was drawn under it by
/// the sim's sight mask (white in sight, black out of it, with a soft edge), over the whole view.
/// The sim switches it off while one sight circle covers the whole view.
/// </summary>
internal class ShroudRenderer : SceneComponent
{
	private static readonly TargetBlendMode s_multiply = new(BlendFactor.Zero, BlendFactor.SourceColor, BlendOperator.Add,
		BlendFactor.Zero, BlendFactor.One, BlendOperator.Add);

	private readonly SimRoot _sim;

	public ShroudRenderer(SimRoot sim, int renderBucket = 60)
	{
		_sim = sim ?? throw new ArgumentNullException(nameof(sim));
		RenderBucket = renderBucket;
	}

	protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
	{
		var mask = _sim.Rendering.SightMask;
		if (mask == null)
			return;

		var gfx = App.Graphics;
		var oldTexture = gfx.Texture;
		var oldBlendMode = gfx.TargetBlendMode;
		gfx.Texture = mask;
		gfx.TargetBlendMode = s_multiply;
		gfx.Draw(new Quad(
			new Vert(new Vector3(viewRect.Corner1, 0), Color.White, new Vector2(0, 0)),
			new Vert(new Vector3(viewRect.Corner2, 0), Color.White, new Vector2(1, 0)),
			new Vert(new Vector3(viewRect.Corner4, 0), Color.White, new Vector2(0, 1)),
			new Vert(new Vector3(viewRect.Corner3, 0), Color.White, new Vector2(1, 1))));
		gfx.Texture = oldTexture;
		gfx.TargetBlendMode = oldBlendMode;
	}
}
