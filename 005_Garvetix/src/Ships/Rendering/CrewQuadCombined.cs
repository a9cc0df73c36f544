using System.Runtime.InteropServices;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Rendering;

/// <summary>
/// A crew quad drawn on its own, in one vertex stream: a <see cref="CrewQuadStatic"/> and a
/// <see cref="CrewQuadDynamic"/> together, with a light normal.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
[CustomPrimitive(UnderlyingPrimitiveType.Triangle, 2, typeof(CrewVertCombined), 0, 1, 2, 1, 3, 2)]
internal struct CrewQuadCombined
{
	public CrewVertCombined V1;
	public CrewVertCombined V2;
	public CrewVertCombined V3;
	public CrewVertCombined V4;

	public CrewQuadCombined(in CrewQuadDynamic dynamic, in CrewQuadStatic @static)
	{
		V1 = new CrewVertCombined(dynamic.V1, @static.V1);
		V2 = new CrewVertCombined(dynamic.V2, @static.V2);
		V3 = new CrewVertCombined(dynamic.V3, @static.V3);
		V4 = new CrewVertCombined(dynamic.V4, @static.V4);
	}

	/// <summary>
	/// <paramref name="sprite"/> at <paramref name="location"/> turned <paramref name="rotation"/>
	/// radians, moved by <paramref name="offset"/> before turning, coming from
	/// <paramref name="fromOffset"/> (and <paramref name="fromRotation"/>) at crew time
	/// <paramref name="crewTime"/>, lit along <paramref name="lightNormal"/>.
	/// </summary>
	public CrewQuadCombined(Vector2 location, float rotation, Vector2 fromOffset, float fromRotation, float crewTime,
		Vector3 lightNormal, AtlasSprite sprite, Vector2 offset)
	{
		var dynamic = new CrewVertDynamic
		{
			Center = new Vector3(location, rotation),
			FromOffset = new Vector3(fromOffset, fromRotation),
			CrewTime = crewTime,
		};
		var dynamicQuad = new CrewQuadDynamic { V1 = dynamic, V2 = dynamic, V3 = dynamic, V4 = dynamic };
		this = new CrewQuadCombined(dynamicQuad, new CrewQuadStatic(sprite, offset));
		V1.LightNormal = lightNormal;
		V2.LightNormal = lightNormal;
		V3.LightNormal = lightNormal;
		V4.LightNormal = lightNormal;
	}
}
