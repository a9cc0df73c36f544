using System;
using Halfling.Geometry;

namespace Halfling.Generation
{
	public partial class PerlinNoise2D
	{
		/// <summary>
		/// 256 unit gradients spread evenly around the circle; a lattice point's hash picks one.
		/// </summary>
		private static readonly Vector2[] GRADIENTS = CreateGradients();

		private static Vector2[] CreateGradients()
		{
			var gradients = new Vector2[256];
			for (int i = 0; i < gradients.Length; i++)
				gradients[i] = Vector2.FromAngle(i * Mathx.TwoPi / gradients.Length);
			return gradients;
		}
	}
}
