using System.Runtime.InteropServices;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Rendering;

/// <summary>
/// A quad showing an <see cref="AtlasSprite"/>: a rectangle turned about its center, its corners
/// top left (<see cref="V1"/>), top right (<see cref="V2"/>), bottom left (<see cref="V3"/>) and
/// bottom right (<see cref="V4"/>), drawn as the triangles 1-2-3 and 2-4-3 like a <see cref="Quad"/>.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
[CustomPrimitive(UnderlyingPrimitiveType.Triangle, 2, typeof(AtlasVert), 0, 1, 2, 1, 3, 2)]
internal struct AtlasQuad
{
	public AtlasVert V1;
	public AtlasVert V2;
	public AtlasVert V3;
	public AtlasVert V4;

	/// <summary>
	/// The sprite's first frame over <paramref name="rect"/>, turned <paramref name="radians"/>
	/// about the rect's center; its texture is turned a further <paramref name="uvRotation"/>
	/// quarter turns on top of the sprite's own. The animation runs from
	/// <paramref name="animStartTime"/>, <paramref name="animSpeedFactor"/> times as fast as the
	/// sprite's interval says.
	/// </summary>
	public AtlasQuad(Rect rect, float radians, float animSpeedFactor, float animStartTime, AtlasSprite sprite, int uvRotation)
	{
		Vector2 center = rect.Center;
		var center3 = new Vector3(center, 0);

		// The texture corners in turning order (top left, top right, bottom right, bottom left);
		// each quarter turn moves every corner's texture coordinate one place on.
		Rect uv = sprite.UVRect;
		Vector2 uvTL = new Vector2(uv.Left, uv.Top);
		Vector2 uvTR = new Vector2(uv.Right, uv.Top);
		Vector2 uvBR = new Vector2(uv.Right, uv.Bottom);
		Vector2 uvBL = new Vector2(uv.Left, uv.Bottom);
		int rot = ((sprite.UVRotation + uvRotation) % 4 + 4) % 4;
		Vector2 GetUV(int corner) => ((corner + rot) % 4) switch
		{
			0 => uvTL,
			1 => uvTR,
			2 => uvBR,
			_ => uvBL,
		};

		float interval = sprite.Frames > 1 && animSpeedFactor > 0 ? (float)sprite.AnimationInterval / animSpeedFactor : 0f;

		AtlasVert MakeVert(Vector2 corner, Vector2 textureUV)
		{
			return new AtlasVert
			{
				Location = new Vector3(corner.RotateAround(center, radians), 0),
				Color = Color.White,
				TextureUV = textureUV,
				Center = center3,
				AnimUOffsetPerFrame = sprite.UVOffsetPerFrame,
				AnimInterval = interval,
				AnimStartTime = animStartTime,
				AnimFrames = sprite.Frames,
			};
		}

		V1 = MakeVert(new Vector2(rect.Left, rect.Top), GetUV(0));
		V2 = MakeVert(new Vector2(rect.Right, rect.Top), GetUV(1));
		V3 = MakeVert(new Vector2(rect.Left, rect.Bottom), GetUV(3));
		V4 = MakeVert(new Vector2(rect.Right, rect.Bottom), GetUV(2));
	}

	/// <summary>
	/// Tints the quad: every corner's color is multiplied by <paramref name="color"/>.
	/// </summary>
	public void MultiplyColor(Color color)
	{
		V1.Color *= color;
		V2.Color *= color;
		V3.Color *= color;
		V4.Color *= color;
	}
}
