using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;

namespace Garvetix.Simulation.MediaEffects;

/// <summary>
/// The beam on screen: a quad of the beam sprite from the node along its rotation, as long as the
/// beam has grown (by the fade's length scale) and as thick as the sprite (by the fade's and the
/// intensity's thickness scale), its texture animated by the beam time.
/// </summary>
partial class BeamEffect
{
	/// <summary>
	/// Where the beam runs on screen now: from the node (which the effect anchor moves smoothly
	/// between sim ticks) back by ExtraBeginLength, forward by the grown length times the fade's
	/// length scale plus ExtraEndLength; and the sprite's thickness.
	/// </summary>
	void GetInterpolatedRenderCoordinates(out Vector2 begin, out Vector2 end, out float spriteSizeX)
	{
		Vector2 origin = Node.WorldLocation;
		Vector2 dir = Vector2.FromAngle(Node.WorldRotation);
		begin = origin - dir * Rules.ExtraBeginLength;
		end = origin + dir * (_curLength * GetFadeLengthScale() + Rules.ExtraEndLength);
		spriteSizeX = Rules.BeamSprite.Size.X;
	}

	protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
	{
		if (_playingSince == null)
			return;

		float intensity = Parameters.Intensity;
		intensity = Mathx.Clamp(Mathx.Pow(intensity, Rules.IntensityExponent), Rules.ClampIntensity);

		GetInterpolatedRenderCoordinates(out Vector2 begin, out Vector2 end, out float thickness);
		thickness *= GetFadeThicknessScale(intensity);
		float length = begin.DistanceTo(end);
		if (length <= 0 || thickness <= 0)
			return;

		var gfx = App.Graphics;
		if (Rules.CaptureBackBuffer)
			gfx.SetTexture(ShaderConstantIDs.CapturedBackBuffer, BackBuffer.Capture(RenderBucket, Sim?.Rendering.IsRenderingMiniview ?? false));
		gfx.SetToMaterial(Rules.BeamSprite);
		gfx.SetFloat(ShaderConstantIDs.BeamTime, (float)_beamTime);
		gfx.SetFloat(ShaderConstantIDs.Length, length);

		var uv = Rules.BeamSprite.UVRect;
		var color = Rules.BeamSprite.VertexColor * GetFadeColor(intensity);
		Vector2 halfThick = (end - begin).Normalize().Perp() * (thickness / 2);
		gfx.Draw(new Quad(
			new Vert(new Vector3(begin - halfThick, 0), color, new Vector2(uv.Left, uv.Top)),
			new Vert(new Vector3(begin + halfThick, 0), color, new Vector2(uv.Right, uv.Top)),
			new Vert(new Vector3(end - halfThick, 0), color, new Vector2(uv.Left, uv.Bottom)),
			new Vert(new Vector3(end + halfThick, 0), color, new Vector2(uv.Right, uv.Bottom))));
	}
}
