using System.Collections.Generic;

using Halfling.Geometry;

namespace Halfling.Graphics.RenderTrees;

// The fields of QuadNode and of its batch.
public partial class QuadNode
{
	private Quad _quad;
	private readonly Material _mat;

	private partial class RenderBatch
	{
		private readonly List<Rect> _bounds;
		private GraphicsList<Quad> _quads;
		private readonly Material _mat;
		private readonly Rect? _clipper;
	}
}
