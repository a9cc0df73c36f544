using System.Collections.Generic;

using Halfling.Geometry;

namespace Halfling.Graphics.RenderTrees;

// The fields of QuadListNode and of its batch. The node is its own material, so a clone takes
// the material of the original.
public partial class QuadListNode : IMaterial
{
	private readonly List<Quad> _quads;
	private readonly Material _mat;

	private partial class RenderBatch
	{
		private readonly List<Rect> _bounds;
		private GraphicsList<Quad> _quads;
		private readonly Material _mat;
		private readonly Rect? _clipper;
	}
}
