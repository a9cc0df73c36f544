using System.Runtime.InteropServices;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.GalaxyMap
{
	/// <summary>
	/// A vertex of a <see cref="BGQuad"/>. Besides its place, color and texture coordinate it
	/// carries what the cell-style material animates: the center the quad spins around, its spin
	/// and twinkle, and the color the twinkle adds.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	internal struct BGVert
	{
		[VertexField(Semantic.Position, 0)] public Vector3 Location;
		/// <summary>
		/// The center of the quad, in the second position slot, kept apart from Location.
		/// </summary>
		[VertexField(Semantic.Position, 1)] public Vector3 Center;
		[VertexField(Semantic.Color, 0)] public Color Color;
		[VertexField(Semantic.TexCoord, 0)] public Vector2 TextureUV;
		/// <summary>
		/// X is the spin speed in radians per second, Y the twinkle interval in seconds.
		/// </summary>
		[VertexField(Semantic.TexCoord, 1)] public Vector2 SpinTwinkle;
		/// <summary>
		/// The color added at the peak of each twinkle.
		/// </summary>
		[VertexField(Semantic.Color, 1)] public Color TwinkleAddColor;
	}
}
