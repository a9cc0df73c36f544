using System;
using Halfling.Geometry;

namespace Halfling.Generation
{
	public partial class PerlinNoise3D
	{
		/// <summary>
		/// The twelve gradients toward the edge midpoints of a cube (Perlin's improved noise),
		/// repeated to fill 256 entries; a lattice point's hash picks one.
		/// </summary>
		private static readonly Vector3[] GRADIENTS = CreateGradients();

		private static Vector3[] CreateGradients()
		{
			var edges = new[]
			{
				new Vector3(1, 1, 0), new Vector3(-1, 1, 0), new Vector3(1, -1, 0), new Vector3(-1, -1, 0),
				new Vector3(1, 0, 1), new Vector3(-1, 0, 1), new Vector3(1, 0, -1), new Vector3(-1, 0, -1),
				new Vector3(0, 1, 1), new Vector3(0, -1, 1), new Vector3(0, 1, -1), new Vector3(0, -1, -1),
			};
			var gradients = new Vector3[256];
			for (int i = 0; i < gradients.Length; i++)
				gradients[i] = edges[i % edges.Length];
			return gradients;
		}
	}
}
