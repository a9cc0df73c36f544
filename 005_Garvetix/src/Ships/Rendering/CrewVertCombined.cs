using System.Runtime.InteropServices;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Rendering;

/// <summary>
/// A corner of a crew quad drawn on its own (crew in space, nuggets, portraits): the fields of
/// <see cref="CrewVertStatic"/> and <see cref="CrewVertDynamic"/> in one vertex, with the light
/// normal that the ship renderer gives its crew from the ship instead.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct CrewVertCombined
{
	[VertexField(Semantic.Coordinate2, 0)]
	public Vector2 VertexOffset;

	[VertexField(Semantic.Color4, 0)]
	public Color ShirtColor;

	[VertexField(Semantic.Color4, 1)]
	public Color SkinColor;

	[VertexField(Semantic.Color4, 2)]
	public Color HairColor;

	[VertexField(Semantic.TextureCoordinates2, 0)]
	public Vector2 AnimTextureUV;

	[VertexField(Semantic.Attribute, 0)]
	public float AnimUOffsetPerFrame;

	[VertexField(Semantic.Attribute, 1)]
	public float AnimInterval;

	[VertexField(Semantic.Attribute, 2)]
	public float AnimStartTime;

	[VertexField(Semantic.Attribute, 3)]
	public float AnimFrames;

	[VertexField(Semantic.Status, 0)]
	public float AnimClamp;

	/// <summary>
	/// Location in X and Y, rotation in radians in Z; the shader turns <see cref="VertexOffset"/>
	/// by it.
	/// </summary>
	[VertexField(Semantic.Coordinate2, 1)]
	public Vector3 Center;

	[VertexField(Semantic.Coordinate2, 2)]
	public Vector3 FromOffset;

	[VertexField(Semantic.Coordinate2, 3)]
	public float CrewTime;

	[VertexField(Semantic.Normal, 0)]
	public Vector3 LightNormal;

	public CrewVertCombined(in CrewVertDynamic dynamic, in CrewVertStatic @static)
	{
		VertexOffset = @static.VertexOffset;
		ShirtColor = @static.ShirtColor;
		SkinColor = @static.SkinColor;
		HairColor = @static.HairColor;
		AnimTextureUV = @static.AnimTextureUV;
		AnimUOffsetPerFrame = @static.AnimUOffsetPerFrame;
		AnimInterval = @static.AnimInterval;
		AnimStartTime = @static.AnimStartTime;
		AnimFrames = @static.AnimFrames;
		AnimClamp = @static.AnimClamp;
		Center = dynamic.Center;
		FromOffset = dynamic.FromOffset;
		CrewTime = dynamic.CrewTime;
		LightNormal = Vector3.Zero;
	}
}
