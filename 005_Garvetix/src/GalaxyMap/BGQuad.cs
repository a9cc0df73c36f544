using System.Runtime.InteropServices;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.GalaxyMap
{
	/// <summary>
	/// One decorative object of a map cell, drawn as two triangles. V1 is top-left, V2 top-right,
	/// V3 bottom-left and V4 bottom-right; indices 0,1,2 and 1,3,2 split it along the diagonal.
	/// </summary>
	[CustomPrimitive(UnderlyingPrimitiveType.Triangles, 2, typeof(BGVert), 0, 1, 2, 1, 3, 2)]
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	internal struct BGQuad
	{
		public BGVert V1;
		public BGVert V2;
		public BGVert V3;
		public BGVert V4;

		/// <summary>
		/// A quad of <paramref name="size"/> centered on <paramref name="center"/>, turned by
		/// <paramref name="rot"/>, showing <paramref name="uvRect"/> of the texture.
		/// </summary>
		public BGQuad(Vector2 center, Vector2 size, Direction rot, Rect uvRect, Color color, float spinSpeed, float twinkleInterval, Color twinkleAddColor)
		{
			var half = size / 2;
			var center3 = new Vector3(center.X, center.Y, 0);
			var spinTwinkle = new Vector2(spinSpeed, twinkleInterval);

			BGVert _Vert(float x, float y, float u, float v)
			{
				var loc = center + new Vector2(x, y).Transform(rot);
				return new BGVert
				{
					Location = new Vector3(loc.X, loc.Y, 0),
					Center = center3,
					Color = color,
					TextureUV = new Vector2(u, v),
					SpinTwinkle = spinTwinkle,
					TwinkleAddColor = twinkleAddColor,
				};
			}

			V1 = _Vert(-half.X, -half.Y, uvRect.Left, uvRect.Top);
			V2 = _Vert(half.X, -half.Y, uvRect.Right, uvRect.Top);
			V3 = _Vert(-half.X, half.Y, uvRect.Left, uvRect.Bottom);
			V4 = _Vert(half.X, half.Y, uvRect.Right, uvRect.Bottom);
		}
	}
}
