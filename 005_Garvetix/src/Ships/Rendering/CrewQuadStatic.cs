using System.Runtime.InteropServices;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Rendering;

/// <summary>
/// The part of a crew quad that changes only with the crewman's looks or pose: the corners
/// around the crewman's center, the sprite's texture and animation, and the tint colors.
/// Corners as in <see cref="AtlasQuad"/>: top left, top right, bottom left, bottom right.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
[CustomPrimitive(UnderlyingPrimitiveType.Triangle, 2, typeof(CrewVertStatic), 0, 1, 2, 1, 3, 2)]
internal struct CrewQuadStatic
{
	public CrewVertStatic V1;
	public CrewVertStatic V2;
	public CrewVertStatic V3;
	public CrewVertStatic V4;

	/// <summary>
	/// The sprite's size centered on the crewman, moved by <paramref name="offset"/>, colors
	/// white; the animation runs from time 0 and loops.
	/// </summary>
	public CrewQuadStatic(AtlasSprite sprite, Vector2 offset = default)
	{
		Vector2 half = sprite.Size / 2;
		Rect uv = sprite.UVRect;
		V1 = MakeVert(sprite, new Vector2(-half.X, -half.Y) + offset, new Vector2(uv.Left, uv.Top));
		V2 = MakeVert(sprite, new Vector2(half.X, -half.Y) + offset, new Vector2(uv.Right, uv.Top));
		V3 = MakeVert(sprite, new Vector2(-half.X, half.Y) + offset, new Vector2(uv.Left, uv.Bottom));
		V4 = MakeVert(sprite, new Vector2(half.X, half.Y) + offset, new Vector2(uv.Right, uv.Bottom));
	}

	static CrewVertStatic MakeVert(AtlasSprite sprite, Vector2 vertexOffset, Vector2 uv)
	{
		return new CrewVertStatic
		{
			VertexOffset = vertexOffset,
			ShirtColor = Color.White,
			SkinColor = Color.White,
			HairColor = Color.White,
			AnimTextureUV = uv,
			AnimUOffsetPerFrame = sprite.UVOffsetPerFrame,
			AnimInterval = (float)sprite.AnimationInterval,
			AnimStartTime = 0,
			AnimFrames = sprite.Frames,
			AnimClamp = 0,
		};
	}
}
